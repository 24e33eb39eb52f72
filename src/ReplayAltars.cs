/*
 * Builds replay boss altars as custom world locations and adds them to worlds that lack them. When
 * Jotunn reports the game's locations are available, RegisterAll builds each altar from meshes
 * copied out of game prefabs and hands it to ZoneManager. Harmony patches on ZoneSystem skip
 * placing an altar whose boss is off, turn down spots too close to boss locations or a rival
 * altar, and after a world loads call TopUp, which queues the game's own time-sliced location
 * search for each missing altar and runs the queue on one coroutine. Running, WasOn, Waiting and
 * _driving hold that state across calls. The rest serves the admin console list, over a routed RPC
 * pair when the caller is a client, and map pins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The places a replay boss can be called from again. Each stands for one
    /// boss, and a place is only set down while the boss it belongs to is
    /// switched on. The places are built out of the game's own stones and
    /// registered with Jotunn, and worlds that were made before they existed
    /// are topped up with them when they load.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    static class ReplayAltars
    {
        /// <summary>
        /// Each prefab name is also the location name Jotunn registers, and the name the patches,
        /// TopUp and the AltarNames table compare against, so the strings must stay equal
        /// everywhere. Each label goes into the RuneStone's m_label.
        /// </summary>
        internal const string MosskinPrefab = "MP_MosskinAltar";
        internal const string GravejarlPrefab = "MP_GravejarlAltar";
        internal const string MosskinLabel = "MP_Altar_Mosskin";
        internal const string GravejarlLabel = "MP_Altar_Gravejarl";

        internal const string VordrPrefab = "MP_VordrAltar";

        internal const string VordrLabel = "MP_Altar_Vordr";

        /// <summary>
        /// How far a boss altar keeps clear of the game's boss locations and
        /// of the altars it could be mistaken for.
        /// </summary>
        private const float BossAltarClearance = 300f;

        /// <summary>
        /// The standing stone the altars are made of, picked by its mesh.
        /// </summary>
        private const string RockMesh = "Rock_3_Untitled";

        /// <summary>
        /// Where a stone is taken from when none of the rock sources has one.
        /// </summary>
        private const string SpareRockSource = "fire_pit";

        /// <summary>
        /// Mesh looked for on SpareRockSource when neither RockSources prefab has RockMesh.
        /// </summary>
        private const string SpareRockMesh = "Rock_4_Untitled_31";

        /// <summary>
        /// Seconds per frame one step of looking for a place may take.
        /// </summary>
        private const float StepBudget = 0.01f;

        /// <summary>
        /// True while the Drive coroutine is running, so TopUp starts at most one driver.
        /// AfterTheWorldLoads clears it, because a coroutine that ended with its world never
        /// reached the line that resets it.
        /// </summary>
        private static bool _driving;

        /// <summary>
        /// Makes RegisterAll build and register the places once per process, even if its event
        /// fires again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// How close the player has to be for a felled boss to count.
        /// </summary>
        private const float FelledReach = 100f;

        /// <summary>
        /// A client sends ListRpc to the server and the server answers with ListResultRpc.
        /// RegisterListRpcs registers both names on every machine, so they must match on both ends.
        /// </summary>
        internal const string ListRpc = "CysaRa_AltarList";
        internal const string ListResultRpc = "CysaRa_AltarListResult";

        /// <summary>
        /// The most altars a list answer carries or reads.
        /// </summary>
        private const int MaxListed = 300;

        /// <summary>
        /// Whether the last list request from this client asked for pins. The answer does not carry
        /// it, so OnListResult reads it here, and a newer request overwrites it before an older
        /// answer arrives.
        /// </summary>
        private static bool _pinAnswer;

        /// <summary>
        /// Prefabs and child paths the Drowned Hearth copies meshes from. Paths are relative to the
        /// prefab's root and are resolved with Transform.Find.
        /// </summary>
        private const string HearthSource = "hearth";
        private const string HearthWorn = "worn/high";
        private const string HearthAshes = "_enabled_high/ashbed";
        private const string HearthStoneMaterial = "HearthBroken_mat";
        private const string HearthStoneMesh = "NewHearthDestruction";
        private const string BrazierSource = "piece_brazierfloor01";
        private const string BrazierBody = "new";
        private const string BrazierEmbers = "_enabled";
        private const string ReedSource = "swampplant2";
        private const string ReedMesh = "default";
        private const string SpareReedSource = "Pickable_Flax_Wild";
        private const string SpareReedMesh = "ripe";

        internal const string HraevengrPrefab = "MP_HraevengrAltar";
        internal const string HraevengrLabel = "MP_Altar_Hraevengr";
        /// <summary>
        /// Radius HighSeatGround sets on the terrain leveller under the Cold High Seat.
        /// </summary>
        internal const float HighSeatLevelRadius = 12.5f;

        internal const string KrakenPrefab = "MP_KrakenAltar";

        /// <summary>
        /// The pin token for the sea altar.
        /// </summary>
        internal const string KrakenPin = "krakenaltar_pin";

        internal const string UlfarrPrefab = "MP_UlfarrAltar";
        internal const string UlfarrLabel = "MP_Altar_Ulfarr";
        /// <summary>
        /// This prefab is instantiated whole for the Feeding Stone's two fires rather than having
        /// meshes copied from it, so the copies keep their Fireplace component.
        /// </summary>
        private const string UlfarrFire = "fire_pit";

        /// <summary>
        /// True when the name is one of the replay bosses.
        /// </summary>
        internal static bool IsReplayBoss(string name)
        {
            // Exact, case-sensitive match against Bosses. Null or empty returns false before the
            // lookup.
            return !string.IsNullOrEmpty(name) && Array.IndexOf(Bosses, name) >= 0;
        }

        /// <summary>
        /// True when a living player is within reach of where the named
        /// replay boss was felled.
        /// </summary>
        internal static bool FelledNear(string name, Vector3 at, Player player)
        {
            // A dead or missing player, or a name outside Bosses, never counts.
            if (player == null || player.IsDead() || !IsReplayBoss(name)) return false;
            // Distance is measured on the ground plane only. A player at (60, 0, 80) from a kill
            // at the origin is exactly 100 m away and counts, whatever the height difference.
            return Utils.DistanceXZ(player.transform.position, at) <= FelledReach;
        }

        /// <summary>
        /// RegisterAll guards itself with _registered, so a second firing of the event does not
        /// build the places again.
        /// </summary>
        internal static void Init()
        {
            // After locations resync, because registering builds its
            // prefabs out of meshes of the game's own prefabs.
            ZoneManager.OnVanillaLocationsAvailable += RegisterAll;

            // The bosses toggle at runtime, so the places are topped up
            // without a restart.
            ConfigSync.Changed += OnSettingsChanged;
        }

        /// <summary>
        /// A place whose boss is switched off is not set down.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        static bool NoAltarWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            // Returning true lets the game's PlaceLocations run as usual. A zone with no instance,
            // one already placed, or one without a location is never held back.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out var instance)
                || instance.m_placed || instance.m_location == null)
            {
                // Returning false here skips PlaceLocations, so the zone is built without the
                // altar. Its instance stays unplaced in a now generated zone, which Forget later
                // drops when the boss is switched on.
                return true;
            }
            // The ?? "" keeps the comparisons below off null. Names not listed, Bokr and Thogn
            // included, are let through.
            var name = instance.m_location.m_prefabName ?? "";
            if (name == MosskinPrefab) return Mosskin.On;
            if (name == GravejarlPrefab) return Gravejarl.On;
            if (name == VordrPrefab) return Vordr.On;
            if (name == UlfarrPrefab) return Ulfarr.On;
            if (name == HraevengrPrefab) return Hraevengr.On;
            if (name == KrakenPrefab) return KrakenAltarsOn;
            return true;
        }

        /// <summary>
        /// A place may not be registered where a location it keeps clear of
        /// already stands within the clearance.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
        static bool KeepClearOfBossAltars(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // An instance registered as already generated, such as one read back from a saved
            // world, skips the check, so altars that are already placed are not turned down here.
            if (generated || location == null) return true;
            var name = location.m_prefabName ?? "";
            // Only these five altars are checked. Every other location, the sea altar included,
            // registers as usual.
            if (name != MosskinPrefab && name != GravejarlPrefab && name != VordrPrefab
                && name != UlfarrPrefab && name != HraevengrPrefab) return true;
            // Scans every instance the world has, so each candidate spot costs a pass over the
            // whole location list.
            foreach (var zone in __instance.m_locationInstances.Values)
            {
                var other = zone.m_location == null ? "" : zone.m_location.m_prefabName ?? "";
                if (!Keeps(name, other)) continue;
                // Ground-plane distance. A Vordr candidate 250 m from a Gravejarl instance is
                // under 300 m and is refused.
                if (Utils.DistanceXZ(zone.m_position, pos) < BossAltarClearance)
                {
                    Plugin.Detail($"A place for {name} at {pos:F0} was passed over because {other} " +
                        $"stands within {Mathf.RoundToInt(BossAltarClearance)} m of it.");
                    // Skipping the original RegisterLocation means no instance is stored for this
                    // spot.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// What the place for one boss keeps clear of: the game's boss
        /// locations, and the altar that stands in the same biome.
        /// </summary>
        private static bool Keeps(string name, string other)
        {
            // Every altar keeps clear of the game's boss locations. The pairs below work both
            // ways, so Vordr and Gravejarl (swamp) and Hraevengr and Ulfarr (mountains) keep clear
            // of each other.
            if (Array.IndexOf(BossAltars, other) >= 0) return true;
            if (name == VordrPrefab && other == GravejarlPrefab) return true;
            if (name == GravejarlPrefab && other == VordrPrefab) return true;
            if (name == HraevengrPrefab && other == UlfarrPrefab) return true;
            if (name == UlfarrPrefab && other == HraevengrPrefab) return true;
            return false;
        }

        /// <summary>
        /// Tops up the world's altars once it has its locations, and counts
        /// them when the game's own generation is done.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocationsIfNeeded))]
        static void AfterTheWorldLoads()
        {
            // These statics live for the whole process. Clearing them on each load drops searches
            // queued for an earlier world and lets TopUp start a fresh driver.
            Running.Clear();
            WasOn.Clear();
            Waiting.Clear();
            _driving = false;
            // On a world whose locations are not generated yet, TopUp returns at once, and the
            // altars come from the game's normal generation instead.
            TopUp();
            var zones = ZoneSystem.instance;
            // Only the server counts. The handler is removed first, so loading several worlds in
            // one session never stacks it.
            if (zones != null && ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Removed before it is added, so it is only ever hooked once.
                zones.GenerateLocationsCompleted -= Census;
                zones.GenerateLocationsCompleted += Census;
            }
        }

        /// <summary>
        /// Logs the altars the world has, chosen and built.
        /// </summary>
        private static void Census()
        {
            try
            {
                var zones = ZoneSystem.instance;
                if (zones == null || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                // Collect reports both chosen spots and built ones, and Built mirrors the
                // instance's m_placed flag.
                var spots = Collect(zones);
                var parts = new List<string>();
                // Gives one entry per altar kind, even a kind with none, such as "MP_KrakenAltar 0
                // chosen, 0 built".
                foreach (var name in AltarNames)
                {
                    var mine = new List<string>();
                    var made = 0;
                    foreach (var altar in spots)
                    {
                        if (altar.Name != name) continue;
                        if (altar.Built) made++;
                        mine.Add(altar.Position.ToString("F0") + (altar.Built ? " built" : ""));
                    }
                    parts.Add($"{name} {mine.Count} chosen, {made} built" + (mine.Count > 0 ? " at " + string.Join(", ", mine) : ""));
                }
                Plugin.Log.LogInfo("Replay boss altars in this world when it loaded: " +
                    string.Join("; ", parts) + ". A chosen altar is built when its " +
                    "land is first visited.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not count this world's replay boss altars. The rest carries on. " + e.Message);
            }
        }

        /// <summary>
        /// Keeps only instances whose location name is in AltarNames. The order follows the game's
        /// instance dictionary, not distance.
        /// </summary>
        private static List<Spot> Collect(ZoneSystem zones)
        {
            var spots = new List<Spot>();
            foreach (var zone in zones.m_locationInstances.Values)
            {
                var name = zone.m_location == null ? "" : zone.m_location.m_prefabName ?? "";
                if (Array.IndexOf(AltarNames, name) >= 0)
                {
                    spots.Add(new Spot { Name = name, Position = zone.m_position, Built = zone.m_placed });
                }
            }
            return spots;
        }

        /// <summary>
        /// Logs what the server answered when somebody asked where an altar is.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.RPC_DiscoverClosestLocation))]
        static void TellWhatWasFound(long sender, string name, Vector3 point, bool discoverAll)
        {
            try
            {
                // A postfix, so the game has already answered. Only altar names are logged, and
                // only on the server. The closest one is looked up again here from the same point,
                // so the log matches what the game would find.
                if (Array.IndexOf(AltarNames, name) < 0) return;
                var zones = ZoneSystem.instance;
                if (zones == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // The catch below swallows any failure, so this logging can never break the game's
                // own answer.
                var who = Who(sender);
                if (discoverAll)
                {
                    var all = Collect(zones).FindAll(s => s.Name == name);
                    Plugin.Log.LogInfo($"Replay boss altars: {who} asked for every {name}, and the server sent {all.Count}.");
                }
                else if (zones.FindClosestLocation(name, point, out var found))
                {
                    Plugin.Log.LogInfo($"Replay boss altars: {who} asked for the nearest {name} from {point:F0}, " +
                        $"and the server sent the one at {found.m_position:F0}, {Mathf.RoundToInt(Utils.DistanceXZ(point, found.m_position))} m away, " +
                        (found.m_placed ? "already built." : "built when that land is first visited."));
                }
                else
                {
                    Plugin.Log.LogWarning($"Replay boss altars: {who} asked for the nearest {name}, but this world has none in its list, " +
                        "so no pin was sent. Type cysara altars in the console to see what the world has.");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Names the asker for the log. A sender equal to this machine's UID is the host itself;
        /// otherwise the peer's name is used, falling back to its UID.
        /// </summary>
        private static string Who(long sender)
        {
            if (ZNet.instance == null) return "someone";
            // On a listen server the host's requests carry its own UID.
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() + " (host)" : "the host";
            }
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : $"peer {sender}";
        }

        // "cysara altars pin" also drops a pin at every altar listed.
        internal static List<string> Command(string[] args)
        {
            var lines = new List<string>();
            // The second argument, in any case, turns on pinning. "cysara altars PIN" pins, while
            // no second argument or any other word only lists.
            var pin = args != null && args.Length > 1 && string.Equals(args[1], "pin", StringComparison.OrdinalIgnoreCase);
            var znet = ZNet.instance;
            if (znet == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null)
            {
                lines.Add(Loc.T("altars_no_world"));
                return lines;
            }
            // Admin rights are checked locally first. A client's request is checked again by the
            // server in OnList.
            if (!AdminPanel.LocalAdmin())
            {
                lines.Add(Loc.T("altars_not_admin"));
                return lines;
            }
            // The server already has the instance list, so it answers at once. A client only sends
            // the request here, and its answer is printed later by OnListResult.
            if (znet.IsServer())
            {
                lines.AddRange(Show(Collect(ZoneSystem.instance), pin));
                return lines;
            }
            var server = znet.GetServerPeer();
            if (server == null)
            {
                lines.Add(Loc.T("altars_no_world"));
                return lines;
            }
            // Stored before the RPC goes out, since OnListResult needs it when the answer comes
            // back.
            _pinAnswer = pin;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ListRpc, new ZPackage());
            lines.Add(Loc.T("altars_asked"));
            return lines;
        }

        /// <summary>
        /// The altar list nearest first, and when asked to, the pins dropped
        /// where each altar stands.
        /// </summary>
        private static List<string> Show(List<Spot> spots, bool pin)
        {
            var lines = new List<string>();
            var player = Player.m_localPlayer;
            var from = player != null ? player.transform.position : Vector3.zero;
            lines.Add(Loc.T(player != null ? "altars_head" : "altars_head_centre"));
            // Sorts the caller's list in place by ground distance from the player, or from the
            // world origin when there is no player. FindAll below keeps that order, so each kind's
            // rows come out nearest first.
            spots.Sort(delegate (Spot a, Spot b) { return Utils.DistanceXZ(a.Position, from).CompareTo(Utils.DistanceXZ(b.Position, from)); });
            var dropped = 0;
            // The index pairs AltarNames with AltarPins by position, so both arrays must keep the
            // same order and length.
            for (var kind = 0; kind < AltarNames.Length; kind++)
            {
                var label = Loc.T(AltarPins[kind]);
                // The lambda reads the loop variable while FindAll runs inside the same pass, so
                // it sees the current kind.
                var mine = spots.FindAll(delegate (Spot s) { return s.Name == AltarNames[kind]; });
                if (mine.Count == 0)
                {
                    lines.Add(Loc.T("altars_none", label, AltarNames[kind]));
                    continue;
                }
                lines.Add(Loc.T("altars_type", label, AltarNames[kind], mine.Count,
                    mine.FindAll(delegate (Spot s) { return s.Built; }).Count));
                foreach (var altar in mine)
                {
                    lines.Add(Loc.T("altars_spot", Mathf.RoundToInt(altar.Position.x),
                        Mathf.RoundToInt(altar.Position.z), Mathf.RoundToInt(Utils.DistanceXZ(altar.Position, from)),
                        Loc.T(altar.Built ? "altars_built" : "altars_waiting")));
                    // Counts only pins actually added. Pins skipped because one already stands
                    // near the spot are not counted.
                    if (pin && Pinned(altar.Position, label)) dropped++;
                }
            }
            if (pin)
            {
                // Without a minimap or a player, Pinned returned false for every altar, so the
                // no-map line is shown instead of a count of zero.
                lines.Add(Minimap.instance != null && player != null
                    ? Loc.T("altars_pinned", dropped)
                    : Loc.T("altars_no_map"));
            }
            else if (spots.Count > 0 && player != null)
            {
                lines.Add(Loc.T("altars_pin_hint"));
            }
            return lines;
        }

        /// <summary>
        /// Drops a pin on the local map where an altar stands, unless a saved
        /// pin of the same name is already within ten metres of it.
        /// </summary>
        private static bool Pinned(Vector3 pos, string label)
        {
            if (Minimap.instance == null || Player.m_localPlayer == null)
            {
                return false;
            }
            // Pins is null when the field lookup failed. Then no duplicate check is possible, and
            // a pin is always added.
            var pins = Pins != null ? Pins(Minimap.instance) : null;
            if (pins != null)
            {
                foreach (var mine in pins)
                {
                    // Only saved pins with the same label count as duplicates. A pin of another
                    // name on the same spot does not stop a new one.
                    if (mine == null || !mine.m_save || mine.m_name != label) continue;
                    if (Utils.DistanceXZ(mine.m_pos, pos) < 10f) return false;
                }
            }
            // Added as a saved, unchecked boss pin, so it stays on the map.
            Minimap.instance.AddPin(pos, Minimap.PinType.Boss, label, true, false, 0L, default(Splatform.PlatformUserID));
            return true;
        }

        /// <summary>
        /// Answers a client's list request. The package is an int status (0 list follows, 1 not an
        /// admin, 2 refused by AdminLock); after status 0 comes an int count, then a string name, a
        /// Vector3 and a bool built flag per altar. OnListResult reads them in exactly this order.
        /// </summary>
        private static void OnList(long sender, ZPackage package)
        {
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || ZRoutedRpc.instance == null || ZoneSystem.instance == null) return;
            var peer = znet.GetPeer(sender);
            var reply = new ZPackage();
            // A peer with no socket is treated like a non-admin, since the AdminLock check below
            // needs its host name.
            if (peer == null || peer.m_socket == null || !AdminPanel.IsAdmin(sender))
            {
                Plugin.Log.LogWarning($"Peer {sender} asked for the replay boss altar list without being an admin.");
                reply.Write(1);
            }
            else if (!AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                reply.Write(2);
            }
            else
            {
                var spots = Collect(ZoneSystem.instance);
                // Caps the answer at MaxListed. With 420 altars only the first 300 in dictionary
                // order are sent, not the nearest 300, because sorting happens on the client in
                // Show.
                var count = Math.Min(spots.Count, MaxListed);
                reply.Write(0);
                reply.Write(count);
                for (var i = 0; i < count; i++)
                {
                    reply.Write(spots[i].Name);
                    reply.Write(spots[i].Position);
                    reply.Write(spots[i].Built);
                }
                Plugin.Log.LogInfo($"Replay boss altars: {peer.m_playerName} asked for the altar list, and the server sent {count}.");
            }
            // Every request gets an answer, so a refused client still prints why.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListResultRpc, reply);
        }

        private static void OnListResult(long sender, ZPackage package)
        {
            // Only clients handle answers. The server prints its list directly from Command.
            if (package == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Answers that ConfigSync.FromServer does not accept for this sender are ignored.
            if (!ConfigSync.FromServer(sender)) return;
            var lines = new List<string>();
            try
            {
                var status = package.ReadInt();
                if (status == 1)
                {
                    lines.Add(Loc.T("altars_not_admin"));
                }
                else if (status == 2)
                {
                    lines.Add(AdminLock.Locked);
                }
                else
                {
                    var count = package.ReadInt();
                    var spots = new List<Spot>();
                    // Reads at most MaxListed entries even if the count claims more. A short or
                    // malformed package throws in a Read call, and the catch returns without
                    // printing anything.
                    for (var i = 0; i < count && i < MaxListed; i++)
                    {
                        spots.Add(new Spot { Name = package.ReadString(), Position = package.ReadVector3(), Built = package.ReadBool() });
                    }
                    lines.AddRange(Show(spots, _pinAnswer));
                }
            }
            catch (Exception) { return; }
            // Each line goes both to the in-game console, if one is open, and to the log.
            foreach (var line in lines)
            {
                try { if (Console.instance != null) Console.instance.Print(line); } catch (Exception) { }
                Plugin.Log.LogInfo(line);
            }
        }

        /// <summary>
        /// Runs after Game.Start, when ZRoutedRpc.instance exists for the session, on server and
        /// client alike, so each side can receive the message meant for it.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        static void RegisterListRpcs()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            try
            {
                routed.Register<ZPackage>(ListRpc, OnList);
                routed.Register<ZPackage>(ListResultRpc, OnListResult);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the replay boss altar list messages, so cysara altars will not reach the server this session. " + e.Message);
            }
        }

        /// <summary>
        /// Tops up the world when a boss has been switched on mid-session.
        /// </summary>
        private static void OnSettingsChanged()
        {
            // The non-short-circuit | makes every Flipped call run, so WasOn is updated for all
            // eight places even when an earlier one already returned true.
            var changed = Flipped(MosskinPrefab, Mosskin.On) | Flipped(GravejarlPrefab, Gravejarl.On) | Flipped(VordrPrefab, Vordr.On) | Flipped(UlfarrPrefab, Ulfarr.On) | Flipped("MP_BokrAltar", Bokr.On) | Flipped("MP_ThognAltar", Thogn.On) | Flipped(HraevengrPrefab, Hraevengr.On) | Flipped(KrakenPrefab, KrakenAltarsOn);
            if (!changed) return;
            TopUp();
        }

        /// <summary>
        /// True only when a place turns on: first seen while on, or off before and on now. For
        /// example, no entry and on gives true; on then on gives false; on then off gives false and
        /// records off.
        /// </summary>
        private static bool Flipped(string name, bool on)
        {
            var was = WasOn.TryGetValue(name, out var before);
            WasOn[name] = on;
            return on && (!was || !before);
        }

        /// <summary>
        /// Builds and registers every place once the game's locations are
        /// there to take meshes from.
        /// </summary>
        static void RegisterAll()
        {
            // Set before building, so even a failed attempt is not repeated this process.
            if (_registered) return;
            _registered = true;
            // Each altar is built on its own, so one that cannot find its meshes does not stop the
            // others.
            var mosskin = RegisterMossRing();
            var gravejarl = RegisterOathStone();
            var vordr = RegisterDrownedHearth();
            var ulfarr = RegisterFeedingStone();
            var hraevengr = RegisterHighSeat();
            var kraken = RegisterKrakenAltar();
            if (!kraken)
            {
                Plugin.Log.LogWarning("The sea altar could not be built, so the Kraken can only be called with bait.");
            }
            ThognPlace.Register();
            Plugin.Log.LogInfo("Replay boss altars: " +
                (mosskin ? "the Moss Ring is registered for the meadows" : "the Moss Ring could not be built") + ", " +
                (gravejarl ? "the Oath Stone is registered for the swamp" : "the Oath Stone could not be built") + ", " +
                (vordr ? "the Drowned Hearth is registered for the swamp" : "the Drowned Hearth could not be built") + ", " +
                (ulfarr ? "the Feeding Stone is registered for the mountains" : "the Feeding Stone could not be built") + ", " +
                (hraevengr ? "the Cold High Seat is registered for the mountains." : "the Cold High Seat could not be built."));
        }

        private static bool RegisterMossRing()
        {
            var stone = FindRock();
            if (stone == null)
            {
                Plugin.Log.LogWarning("The game has no mossy rock to build the Moss Ring from, so Mosskin can only be raised from the console.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(MosskinPrefab);
            if (container == null) return false;

            // Nine stones in a ring around the heart stone.
            var angles = new[] { 0f, 41f, 79f, 122f, 160f, 199f, 241f, 280f, 321f };
            // Angles are about 40° apart but uneven, and with x = sin and z = cos, 0° points along
            // local +z. Stone 1 at 41° and radius 3.4 lands near (2.23, 0, 2.57).
            var radii = new[] { 3.6f, 3.4f, 3.7f, 3.5f, 3.6f, 3.3f, 3.7f, 3.5f, 3.4f };
            var sizes = new[] { 1.4f, 1.15f, 1.3f, 1.05f, 1.35f, 1.2f, 1.1f, 1.4f, 1.25f };
            for (var i = 0; i < angles.Length; i++)
            {
                var bearing = angles[i] * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(bearing) * radii[i], 0f, Mathf.Cos(bearing) * radii[i]);
                // Yaw adds 23° per stone on top of its bearing so the faces do not all point
                // inward, and every third stone (0, 3, 6) also tips 6° on z.
                var lay = Quaternion.Euler(0f, angles[i] + 23f * i, i % 3 == 0 ? 6f : 0f);
                Part(container, "MossStone" + i, stone, at, lay, new Vector3(sizes[i], sizes[i] * 0.85f, sizes[i] * 0.95f), 0.25f);
            }

            // Uses the largest active mesh on the Eikthyr boss stone's child named Model. Without
            // it, a bigger copy of the common rock stands in the middle.
            var heart = FindBossStone("BossStone_Eikthyr", "Model");
            var placed = heart != null
                ? Part(container, "HeartStone", heart, Vector3.zero, Quaternion.identity, Vector3.one * 0.75f, 0.15f)
                : Part(container, "HeartStone", stone, Vector3.zero, Quaternion.Euler(0f, 30f, 0f), new Vector3(1.5f, 2.2f, 1.3f), 0.3f);
            // The heart stone, whichever mesh it got, carries the rune stone players read.
            Stone(placed, "mosskin_altar_name", "mosskin_altar_text", MosskinLabel);

            // MinDistance and MaxDistance bound the distance from the world centre. Group matches
            // the prefab, so MinDistanceFromSimilar keeps Moss Rings 1500 m apart. MaxTerrainDelta
            // 2 keeps them on fairly flat ground.
            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Meadows,
                Quantity = 5,
                MinDistance = 500f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 7f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 2f,
                MinAltitude = 1f,
                InForest = false,
                Group = MosskinPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo("Built the Moss Ring from nine stones of " + stone.From + " around " +
                (heart != null ? heart.From : "a larger stone of " + stone.From) + ".");
            return true;
        }

        private static bool RegisterOathStone()
        {
            var stone = FindRock();
            if (stone == null)
            {
                Plugin.Log.LogWarning("The game has no rock to build the Oath Stone from, so " +
                    "the Gravejarl can only be called from the console.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(GravejarlPrefab);
            if (container == null) return false;

            // Five half buried stones, leaning, around the Oath Stone.
            var angles = new[] { 25f, 88f, 150f, 214f, 262f };
            // Radii 3.0 to 3.8 m around the centre stone. Heights scale each stone, with y at 0.9
            // of the other axes.
            var radii = new[] { 3.2f, 3.8f, 3.0f, 3.6f, 3.3f };
            var heights = new[] { 1.30f, 1.10f, 1.45f, 1.2f, 1f };
            for (var i = 0; i < angles.Length; i++)
            {
                var bearing = angles[i] * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(bearing) * radii[i], 0f, Mathf.Cos(bearing) * radii[i]);
                // Even and odd stones lean opposite ways on both x and z, and yaw steps 37° per
                // stone.
                var lay = Quaternion.Euler(i % 2 == 0 ? 9f : -7f, angles[i] + 37f * i, i % 2 == 0 ? -5f : 8f);
                Part(container, "SunkStone" + i, stone, at, lay, new Vector3(heights[i], heights[i] * 0.9f, heights[i]), 0.45f);
            }

            // Takes the child named stone from the Bonemass boss stone at half size, sunk 0.8.
            // Without it, a tall, thin copy of the common rock is used instead.
            var stick = FindBossStone("BossStone_Bonemass", "stone");
            var oath = stick != null
                ? Part(container, "OathStone", stick, Vector3.zero, Quaternion.Euler(11f, 0f, 7f), Vector3.one * 0.5f, 0.8f)
                : Part(container, "OathStone", stone, Vector3.zero, Quaternion.Euler(11f, 20f, 7f), new Vector3(1.4f, 2.6f, 0.9f), 0.6f);
            Stone(oath, "gravejarl_altar_name", "gravejarl_altar_text", GravejarlLabel);

            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Swamp,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 7f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 2f,
                MinAltitude = 0.5f,
                InForest = false,
                Group = GravejarlPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo("Built the Oath Stone from " + (stick != null ? stick.From : "a tall stone of " + stone.From) +
                ", sunk and leaning, with five half buried stones of " + stone.From + " around it.");
            return true;
        }

        private static bool RegisterDrownedHearth()
        {
            // Gathers the broken hearth meshes. If none are found, a single common rock is used
            // for every ring stone.
            var bodies = Pieces(HearthSource, HearthStoneMaterial, HearthStoneMesh);
            if (bodies.Count == 0)
            {
                var rock = FindRock();
                if (rock != null) bodies.Add(rock);
            }
            // The place needs ring stones plus at least one of the hearth seat and the brazier.
            // Either one alone still builds.
            var seat = Child(HearthSource, HearthWorn);
            var brazier = Child(BrazierSource, BrazierBody);
            if (bodies.Count == 0 || (seat == null && brazier == null))
            {
                Plugin.Log.LogWarning("The game has no hearth or brazier to build the Drowned Hearth from, so Vordr can " +
                                      "only be raised from the console.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(VordrPrefab);
            if (container == null) return false;

            // A ring of nine broken hearth stones around a sunken hearth and
            // a leaning brazier.
            var angles = new[] { 12f, 50f, 91f, 127f, 168f, 206f, 247f, 286f, 322f };
            // Radii 4.4 to 5 m, wider than the other rings, leaving room for the sunken hearth and
            // the brazier in the middle.
            var radii = new[] { 4.6f, 4.9f, 4.4f, 4.8f, 4.5f, 5f, 4.6f, 4.7f, 4.4f };
            var scales = new[] { 1.5f, 1.3f, 1.6f, 1.35f, 1.45f, 1.25f, 1.55f, 1.4f, 1.3f };
            for (var i = 0; i < angles.Length; i++)
            {
                var bearing = angles[i] * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(bearing) * radii[i], 0f, Mathf.Cos(bearing) * radii[i]);
                // Yaw is bearing + 90° + 29° per stone, which turns each stone roughly sideways to
                // the ring before the per-stone twist.
                var lay = Quaternion.Euler(i % 2 == 0 ? 8f : -6f, angles[i] + 90f + 29f * i, i % 3 == 0 ? -7f : 5f);
                // Ring stones cycle through the hearth meshes found: with three meshes, stones 0
                // to 8 use 0, 1, 2, 0, 1, 2, and so on. Sink repeats 0.35, 0.40, 0.45.
                Centred(container, "HearthStone" + i, bodies[i % bodies.Count], at, lay,
                    Vector3.one * scales[i], 0.35f + 0.05f * (i % 3), true);
            }
            if (seat != null)
            {
                // Centred puts the hearth mesh's own middle, not its pivot, at the ring's centre.
                // Glow then copies the ash bed onto it.
                var placed = Centred(container, "SunkHearth", seat, Vector3.zero,
                    Quaternion.Euler(3f, 17f, -2f), Vector3.one, 0.4f, true);
                Glow(placed, HearthSource, HearthWorn, HearthAshes);
                // Both the hearth and the brazier carry the same rune stone, so either one can be
                // read.
                Stone(placed, "vordr_altar_name", "vordr_altar_text", VordrLabel);
            }
            if (brazier != null)
            {
                var placed = Centred(container, "RustedBrazier", brazier,
                    new Vector3(0.9f, 0f, 0.5f), Quaternion.Euler(13f, 40f, 6f), Vector3.one * 1.8f, 0.3f, true);
                Glow(placed, BrazierSource, BrazierBody, BrazierEmbers);
                Stone(placed, "vordr_altar_name", "vordr_altar_text", VordrLabel);
                Ember(placed, brazier);
            }

            // Clumps of reeds around the outside, without colliders.
            var reed = Child(ReedSource, ReedMesh) ?? Child(SpareReedSource, SpareReedMesh);
            // Counts reed clumps for the log. It stays 0 when neither reed source has its mesh.
            var planted = 0;
            if (reed != null)
            {
                for (var i = 0; i < 16; i++)
                {
                    // Bearings run from 44° to 312.5° in steps of about 18.5°, so the 16 clumps
                    // leave a gap of roughly 90° around local +z.
                    var bearing = (40f + i * 18.5f + (i % 2 == 0 ? 4f : -5f)) * Mathf.Deg2Rad;
                    // Radius cycles 6.3, 6.75, 7.2, 7.65 m, outside the 5 m stone ring and inside
                    // ExteriorRadius 9.
                    var at = new Vector3(Mathf.Sin(bearing) * (6.3f + 0.45f * (i % 4)), 0f,
                        Mathf.Cos(bearing) * (6.3f + 0.45f * (i % 4)));
                    // Height factor 0.85 + 0.12 × ((7i) mod 4): clump 1 gives 7 mod 4 = 3, so
                    // 1.21.
                    var tall = 0.85f + 0.12f * ((i * 7) % 4);
                    Centred(container, "Reeds" + i, reed, at,
                        Quaternion.Euler(0f, 37f * i, i % 2 == 0 ? 4f : -3f),
                        new Vector3(1f, tall, 1f), 0.15f, false);
                    planted++;
                }
            }

            // The altitude band from -0.5 to 1 keeps the Drowned Hearth at the water's edge, and
            // MaxTerrainDelta 1.5 asks for flatter ground than the others.
            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Swamp,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 9f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 1.5f,
                MinAltitude = -0.5f,
                MaxAltitude = 1f,
                InForest = false,
                Group = VordrPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo($"Built the Drowned Hearth: " + (seat != null ? "a sunken hearth of hearth" : "no hearth") + ", " +
                               (brazier != null ? "a leaning brazier of piece_brazierfloor01 with its embers" : "no brazier") +
                               ", a ring of nine broken hearth stones and " + planted +
                               " clumps of reeds, set at the edge of the water in the swamp.");
            return true;
        }

        // The pieces of a prefab whose mesh and first material match, each
        // mesh once and none under half a metre wide.
        private static List<Look> Pieces(string source, string material, string meshStart)
        {
            // Returns an empty list when the prefab is missing, which RegisterDrownedHearth
            // handles by falling back to a rock.
            var taken = new List<Look>();
            var prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null) return taken;
            // Inactive children are searched too. The set keeps each shared mesh once, even when
            // several children use it.
            var used = new HashSet<Mesh>();
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                var found = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (mesh == null || found == null || found.sharedMaterials == null || found.sharedMaterials.Length == 0 || found.sharedMaterials[0] == null) continue;
                if (!mesh.name.StartsWith(meshStart, StringComparison.Ordinal)) continue;
                if (!found.sharedMaterials[0].name.StartsWith(material, StringComparison.Ordinal)) continue;
                // Pieces under 0.5 m across on x are left out.
                if (mesh.bounds.size.x < 0.5f || !used.Add(mesh)) continue;
                taken.Add(new Look { Mesh = mesh, Materials = found.sharedMaterials, Layer = filter.gameObject.layer, From = source });
            }
            return taken;
        }

        /// <summary>
        /// Returns one mesh from the child at the exact path, or null when the prefab, the child,
        /// its mesh or its materials are missing.
        /// </summary>
        private static Look Child(string source, string path)
        {
            var prefab = PrefabManager.Instance.GetPrefab(source);
            var child = prefab != null ? prefab.transform.Find(path) : null;
            var filter = child != null ? child.GetComponent<MeshFilter>() : null;
            var found = child != null ? child.GetComponent<MeshRenderer>() : null;
            if (filter == null || filter.sharedMesh == null || found == null || found.sharedMaterials == null || found.sharedMaterials.Length == 0) return null;
            return new Look { Mesh = filter.sharedMesh, Materials = found.sharedMaterials, Layer = child.gameObject.layer, From = source };
        }

        /// <summary>
        /// Like Part, but it offsets the position so the mesh's horizontal bounds centre lands on
        /// at. The solid flag decides the layer and whether the collider is kept.
        /// </summary>
        private static GameObject Centred(GameObject parent, string name, Look look, Vector3 at, Quaternion lay, Vector3 scale, float sink, bool solid)
        {
            // Only x and z are offset. Height is still set by Part's lowest-corner sink.
            var centre = look.Mesh.bounds.center;
            centre.y = 0f;
            // The offset is the centre scaled and rotated the same way as the part. A centre of
            // (1, y, 0) at scale 2 with no rotation moves the part 2 m along -x.
            var placed = Part(parent, name, look, at - lay * Vector3.Scale(centre, scale), lay, scale, sink);
            // Solid parts stand on the static layer; the rest lose their
            // collider.
            var layer = LayerMask.NameToLayer("static_solid");
            // If the static_solid layer is missing, the part keeps the source mesh's layer.
            if (solid && layer >= 0) placed.layer = layer;
            if (!solid)
            {
                var collider = placed.GetComponent<BoxCollider>();
                // DestroyImmediate takes the collider off at once, before the container is handed
                // to Jotunn.
                if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            }
            return placed;
        }

        /// <summary>
        /// Copies the glowing meshes of a source prefab onto a part, placed
        /// relative to the body they belong to.
        /// </summary>
        private static void Glow(GameObject part, string source, string bodyPath, string glowPath)
        {
            if (part == null) return;
            var prefab = PrefabManager.Instance.GetPrefab(source);
            var body = prefab != null ? prefab.transform.Find(bodyPath) : null;
            var glow = prefab != null ? prefab.transform.Find(glowPath) : null;
            if (body == null || glow == null) return;
            // The glow's pose relative to the body is the body's world-to-local matrix times the
            // glow's local-to-world matrix. Applied as a local pose under the part, it follows the
            // part's own rotation and scale.
            var here = body.worldToLocalMatrix;
            foreach (var filter in glow.GetComponentsInChildren<MeshFilter>(true))
            {
                var found = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || found == null || found.sharedMaterials == null || found.sharedMaterials.Length == 0) continue;
                // One child object is made for each glow mesh, so a glow group with several meshes
                // gives several Embers children.
                var relative = here * filter.transform.localToWorldMatrix;
                var embers = new GameObject("Embers");
                embers.transform.SetParent(part.transform, false);
                embers.layer = part.layer;
                embers.transform.localPosition = relative.GetColumn(3);
                embers.transform.localRotation = relative.rotation;
                embers.transform.localScale = relative.lossyScale;
                embers.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                embers.AddComponent<MeshRenderer>().sharedMaterials = found.sharedMaterials;
            }
        }

        /// <summary>
        /// A small light over a brazier's bowl, placed from the mesh's bounds.
        /// </summary>
        private static void Ember(GameObject bowl, Look brazier)
        {
            var glow = new GameObject("EmberLight");
            glow.transform.SetParent(bowl.transform, false);
            var extent = brazier.Mesh.bounds;
            // The position is in the part's local space, so the brazier's 1.8 scale stretches the
            // 0.2 m lift above the bowl to 0.36 m in the world.
            glow.transform.localPosition = new Vector3(extent.center.x, extent.max.y + 0.2f, extent.center.z);
            var lamp = glow.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.42f, 0.14f, 1f);
            lamp.range = 7f;
            lamp.intensity = 1.2f;
            lamp.shadows = LightShadows.None;
        }

        /// <summary>
        /// Turns off the game's random damage on the placed location before registering it. Returns
        /// whatever ZoneManager.AddCustomLocation reports, and each Register method bails out on
        /// false.
        /// </summary>
        private static bool Add(GameObject container, LocationConfig config)
        {
            var location = new CustomLocation(container, false, config);

            if (location.Location != null)
            {
                location.Location.m_applyRandomDamage = false;
            }
            return ZoneManager.Instance.AddCustomLocation(location);
        }

        /// <summary>
        /// A standing stone from the rock sources, looked for by its mesh,
        /// with the fire pit's stone as the last place to look.
        /// </summary>
        private static Look FindRock()
        {
            // Tries each rock source in order and takes the first that has RockMesh, then the fire
            // pit's spare mesh.
            foreach (var source in RockSources)
            {
                var found = Take(source, RockMesh, null);
                if (found != null) return found;
            }
            return Take(SpareRockSource, SpareRockMesh, null);
        }

        /// <summary>
        /// A boss stone by the part of the prefab it is taken from.
        /// </summary>
        private static Look FindBossStone(string source, string child)
        {
            // No mesh name is given, so Take picks the largest mesh on any child with that name.
            return Take(source, null, child);
        }

        /// <summary>
        /// Only active children with an enabled renderer and at least one material are candidates.
        /// A null name means that test is skipped.
        /// </summary>
        private static Look Take(string source, string meshName, string childName)
        {
            var prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null) return null;
            MeshFilter best = null;
            var bestVolume = 0f;
            // With includeInactive false, children that are off in the prefab are left out, unlike
            // in Pieces.
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(false))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                var found = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (mesh == null || found == null || !found.enabled) continue;
                if (found.sharedMaterials == null || found.sharedMaterials.Length == 0) continue;
                if (meshName != null && mesh.name != meshName) continue;
                if (childName != null && filter.gameObject.name != childName) continue;
                var size = mesh.bounds.size;
                var volume = size.x * size.y * size.z;
                // Keeps the largest bounding box volume. Of meshes with volumes 2 and 6, the 6
                // wins, and a tie keeps the first one found.
                if (best == null || volume > bestVolume)
                {
                    best = filter;
                    bestVolume = volume;
                }
            }
            if (best == null) return null;
            return new Look { Mesh = best.sharedMesh, Materials = best.GetComponent<MeshRenderer>().sharedMaterials, Layer = best.gameObject.layer, From = source };
        }

        /// <summary>
        /// A copy of part of a game prefab as its own object inside a place,
        /// with a collider cut to its bounding box, sunk by the lowest corner
        /// of that box.
        /// </summary>
        private static GameObject Part(GameObject parent, string name, Look look, Vector3 at, Quaternion lay, Vector3 scale, float sink)
        {
            // Every part shares the source's mesh and materials rather than copying them.
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.layer = look.Layer;
            part.transform.localPosition = at;
            part.transform.localRotation = lay;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = look.Materials;
            // The box matches the mesh's unscaled bounds. The transform's scale stretches it along
            // with the mesh.
            var collider = part.AddComponent<BoxCollider>();
            collider.center = look.Mesh.bounds.center;
            collider.size = look.Mesh.bounds.size;

            // Finds the lowest of the eight bounding box corners after scale, rotation and offset.
            // Bits 0, 1 and 2 of the corner index choose min or max on x, y and z.
            var lowest = float.MaxValue;
            var bounds = look.Mesh.bounds;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = new Vector3(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                var raised = at + lay * Vector3.Scale(point, scale);
                lowest = Mathf.Min(lowest, raised.y);
            }
            var position = part.transform.localPosition;
            // Because lowest includes at.y, the part's lowest corner always ends at local y =
            // -sink, whatever height at asked for. A unit cube with min y -0.5 at y 0 and sink
            // 0.25 moves to y 0.25, putting its bottom at -0.25.
            position.y -= lowest + sink;
            part.transform.localPosition = position;
            return part;
        }

        /// <summary>
        /// Makes a part readable as the altar's rune stone.
        /// </summary>
        private static void Stone(GameObject part, string name, string text, string label)
        {
            // The RuneStone's name and topic use the same token. The location name is empty and
            // the random texts are an empty list.
            var stone = part.AddComponent<RuneStone>();
            stone.m_name = Loc.Token(name);
            stone.m_topic = Loc.Token(name);
            stone.m_label = label;
            stone.m_text = Loc.Token(text);
            stone.m_locationName = "";
            stone.m_randomTexts = new List<RuneStone.RandomRuneText>();
        }

        /// <summary>
        /// Adds the missing places to a world that has its locations.
        /// </summary>
        private static void TopUp()
        {
            try
            {
                var zones = ZoneSystem.instance;
                // Only the server adds places, and only once the world's locations exist. Before
                // that, normal generation covers them.
                if (zones == null || ZNet.instance == null || !ZNet.instance.IsServer() || !zones.LocationsGenerated) return;
                var done = Timing.Start();
                // Takes a fresh snapshot of every switch before topping up, so the next
                // OnSettingsChanged compares against what this pass saw.
                WasOn[MosskinPrefab] = Mosskin.On;
                WasOn[GravejarlPrefab] = Gravejarl.On;
                WasOn[VordrPrefab] = Vordr.On;
                WasOn[UlfarrPrefab] = Ulfarr.On;
                WasOn["MP_BokrAltar"] = Bokr.On;
                WasOn["MP_ThognAltar"] = Thogn.On;
                WasOn[HraevengrPrefab] = Hraevengr.On;
                WasOn[KrakenPrefab] = KrakenAltarsOn;
                // Each kind is checked and queued on its own. Kinds whose location is not
                // registered are skipped inside.
                TopUp(zones, MosskinPrefab, Mosskin.On, "the Moss Ring");
                TopUp(zones, GravejarlPrefab, Gravejarl.On, "the Oath Stone");
                TopUp(zones, VordrPrefab, Vordr.On, "the Drowned Hearth");
                TopUp(zones, UlfarrPrefab, Ulfarr.On, "the Feeding Stone");
                TopUp(zones, "MP_BokrAltar", Bokr.On, "the Reckoning Stone");
                TopUp(zones, "MP_ThognAltar", Thogn.On, "the Quiet Cairn");
                TopUp(zones, HraevengrPrefab, Hraevengr.On, "the Cold High Seat");
                TopUp(zones, KrakenPrefab, KrakenAltarsOn, "the sea altar");
                Timing.Stop(done, "checking the replay boss altars");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not check whether this world has its replay boss altars, so none were added this time. The rest carries on. " + e.Message);
            }
        }

        private static void TopUp(ZoneSystem zones, string name, bool on, string what)
        {
            // A search already under way for this place is left to finish.
            if (!on || Running.Contains(name)) return;
            // A place that was never registered, for example because its build failed, has no
            // location and is skipped.
            var location = ZoneManager.Instance.GetZoneLocation(name);
            if (location == null) return;
            // Stale instances are dropped first, so unplaced spots in explored land do not count
            // as the place being present. Five instances all in explored, unbuilt zones become 0,
            // and a new search follows.
            var discarded = Forget(zones, name);
            if (discarded > 0)
            {
                Plugin.Log.LogInfo($"Replay boss altars: {discarded} place(s) for {what} lay in land that was explored while the boss was off, so nothing stands there. They were dropped from the world's list so nobody is sent to an empty spot.");
            }
            // Any remaining instance, built or not, means the place is present, so nothing is
            // searched.
            if (Count(zones, name) > 0) return;
            // Generate is null when the game's time-sliced search method cannot be found by name.
            if (Generate == null)
            {
                Plugin.Log.LogWarning($"Replay boss altars: this world has no place for {what} and this build of Valheim will not let CysaRa ask for one, so run genloc on the server to add it.");
                return;
            }
            // Marked running before it is queued, so a second TopUp during the search leaves it
            // alone.
            Running.Add(name);
            Waiting.Enqueue(Place(zones, location, name, what));
            // Searches started while the driver runs just join its queue.
            if (!_driving)
            {
                _driving = true;
                zones.StartCoroutine(Drive());
            }
        }

        /// <summary>
        /// Runs the queued searches one at a time.
        /// </summary>
        private static IEnumerator Drive()
        {
            // Runs the queued searches one after another, passing on what each yields so they keep
            // their frame pacing. The queue is read each time round, so searches added while it
            // runs are picked up.
            while (Waiting.Count > 0)
            {
                var next = Waiting.Dequeue();
                while (true)
                {
                    bool looking;
                    // A throwing search ends only that search, and the next one in the queue
                    // starts.
                    try { looking = next.MoveNext(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Replay boss altars: looking for a place stopped early. The rest carries on. " + e.Message);
                        break;
                    }
                    if (!looking) break;
                    yield return next.Current;
                }
            }
            // Only reached when the queue empties. If the ZoneSystem goes away first, the
            // coroutine stops here unfinished, and AfterTheWorldLoads clears the flag.
            _driving = false;
        }

        /// <summary>
        /// Drives the game's own search for one location kind, then reports how it went. It runs on
        /// Drive's coroutine, one step per frame.
        /// </summary>
        private static IEnumerator Place(ZoneSystem zones, ZoneSystem.ZoneLocation location, string name, string what)
        {
            IEnumerator work = null;
            // A fresh Stopwatch and an empty ZPackage are passed to the game's search. If creating
            // it throws, work stays null, the loop is skipped, and the place is still reported
            // below.
            try { work = Generate(zones, location, Stopwatch.StartNew(), new ZPackage()); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Replay boss altars: the game would not look for a place for {what}. {e.Message}");
            }
            var spent = 0.0;
            var frames = 0;
            while (work != null)
            {
                var begin = Stopwatch.GetTimestamp();
                // The game's time budget is lowered for each step of this
                // search only, and set back afterwards.
                bool looking;
                var kept = 0f;
                // The budget is lowered only when the field exists and its current value is above
                // 0.01 s. A budget of 0.05 runs this step at 0.01, and the finally sets it back to
                // 0.05.
                var limited = Budget != null && zones != null && (kept = Budget(zones)) > StepBudget;
                // The assignment goes through the FieldRef, writing the game's own field.
                if (limited) Budget(zones) = StepBudget;
                try { looking = work.MoveNext(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Replay boss altars: the game stopped looking for a place for {what}. {e.Message}");
                    looking = false;
                }
                finally { if (limited && zones != null) Budget(zones) = kept; }
                // Steps that run long are reported one by one when Timing is on, and the total is
                // reported after the loop.
                var ran = Timing.Since(begin);
                spent += ran;
                frames++;
                if (Timing.On && ran >= 50d)
                {
                    Timing.Report($"one step of looking for a place for {what}", ran);
                }
                // A finished or failed search leaves the loop, and its last Current is not
                // yielded.
                if (!looking) break;
                yield return work.Current;
            }
            if (Timing.On && spent >= 50d)
            {
                Timing.Report($"looking for a place for {what}", spent, "spread over " + frames + " frames");
            }
            // Removed before the count, so a later TopUp can search for this place again.
            Running.Remove(name);
            // Counts every instance of the kind, built or not, so a search that stored spots
            // counts as a success.
            var placed = zones != null ? Count(zones, name) : 0;
            if (placed > 0)
            {
                Plugin.Log.LogInfo($"Replay boss altars: this world was made before it had {what}, so {placed} were set down in land nobody has explored yet. They appear when that ground is first visited, and Hugin marks the nearest one.");
                // Every name TopUp passes is in AltarNames, so the index finds its pin token. With
                // no local player, as on a dedicated server, PointTo does nothing.
                PointTo(Player.m_localPlayer, name, AltarPins[Array.IndexOf(AltarNames, name)]);
            }
            else
            {
                Plugin.Log.LogWarning($"Replay boss altars: no unexplored land in this world suits {what}, so none could be added. Run genloc on the server after exploring less of the map, or start a new world.");
                OldPlaces.Wake(name);
            }
        }

        /// <summary>
        /// Counts instances of the kind whether placed or not.
        /// </summary>
        private static int Count(ZoneSystem zones, string name)
        {
            var found = 0;
            foreach (var zone in zones.m_locationInstances.Values)
                if (zone.m_location != null && zone.m_location.m_prefabName == name) found++;
            return found;
        }

        /// <summary>
        /// Drops the unplaced instances of a place that lie in zones the game
        /// has already generated, since nothing will ever stand there.
        /// </summary>
        private static int Forget(ZoneSystem zones, string name)
        {
            // Without the zone check nothing is dropped, and TopUp's count includes every spot.
            if (ZoneMade == null) return 0;
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            var forgotten = new List<Vector2s>();
            foreach (var pair in zones.m_locationInstances)
            {
                if (!pair.Value.m_placed && pair.Value.m_location != null
                    && pair.Value.m_location.m_prefabName == name
                    && ZoneMade(zones, pair.Key)) forgotten.Add(pair.Key);
            }
            foreach (var key in forgotten) zones.m_locationInstances.Remove(key);
            return forgotten.Count;
        }

        /// <summary>
        /// Asks the server for the nearest place of a kind and pins it on the
        /// player's map, unless a pin of that name is already there.
        /// </summary>
        internal static void PointTo(Player player, string location, string pinToken)
        {
            if (player == null || Game.instance == null || Minimap.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Any pin with this label, saved or not and anywhere on the map, stops the request.
            // Pinned, by contrast, checks only saved pins within 10 m.
            var label = Loc.Token(pinToken);
            var pins = Pins != null ? Pins(Minimap.instance) : null;
            if (pins != null)
            {
                foreach (var mine in pins)
                {
                    if (mine != null && mine.m_name == label) return;
                }
            }
            // The server does the lookup. On the server, TellWhatWasFound logs what it sent back.
            Game.instance.DiscoverClosestLocation(location, player.transform.position, label, (int)Minimap.PinType.Boss, false, false);
            Plugin.Log.LogInfo("Hugin asked the server for the nearest " + location + " to mark on this character's map.");
        }

        private static bool RegisterHighSeat()
        {
            var stone = FindRock();
            if (stone == null)
            {
                Plugin.Log.LogWarning("The game has no rock to build the Cold High Seat from, so Hraevengr can only be raised from the console.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(HraevengrPrefab);
            if (container == null) return false;

            // Two rows of hall posts leading up to the seat.
            var rows = new[] { -7f, -3.5f, 0f, 3.5f, 7f };
            // Right-hand posts take their height two entries further along than left-hand ones:
            // row 0 is 2.1 on the left and 1.4 on the right.
            var heights = new[] { 2.1f, 3.4f, 1.4f, 3.9f, 2.8f };
            var leans = new[] { 7f, -3f, 12f, 2f, -6f };
            var posts = 0;
            for (var side = -1; side <= 1; side += 2)
            {
                for (var j = 0; j < rows.Length; j++)
                {
                    // The mod wraps the shifted index, so row 4 on the right uses heights[1] =
                    // 3.4.
                    var tall = heights[(j + (side > 0 ? 2 : 0)) % heights.Length];
                    // Posts sit at x = ±4.2 along z from -7 to 7 in 3.5 m steps, making 10 posts
                    // in all.
                    var at = new Vector3(side * 4.2f, 0f, rows[j]);
                    // Pitch is half the row's lean with the side's sign, so the two rows lean in
                    // mirror image. Roll takes the next row's lean, wrapping at the end.
                    var lay = Quaternion.Euler(leans[j] * side * 0.5f, 31f * j + (side > 0 ? 90f : 0f), leans[(j + 1) % leans.Length]);
                    Part(container, "HallPost" + posts, stone, at, lay, new Vector3(0.55f, tall, 0.55f), 0.4f);
                    posts++;
                }
            }

            // The seat, its back and its arms stand past the last posts at z 9.6 to 10.6, and the
            // middle slab carries the rune stone.
            Part(container, "SeatBack", stone, new Vector3(0f, 0f, 10.6f), Quaternion.Euler(-4f, 0f, 0f), new Vector3(2.6f, 3.6f, 0.6f), 0.2f);
            var seat = Part(container, "HighSeat", stone, new Vector3(0f, 0f, 9.6f), Quaternion.Euler(0f, 0f, 2f), new Vector3(2f, 0.8f, 1.3f), 0.15f);
            Part(container, "SeatArmL", stone, new Vector3(-1.3f, 0f, 9.7f), Quaternion.Euler(0f, 12f, 0f), new Vector3(0.45f, 1.4f, 1.2f), 0.2f);
            Part(container, "SeatArmR", stone, new Vector3(1.3f, 0f, 9.7f), Quaternion.Euler(0f, -9f, 0f), new Vector3(0.45f, 1.4f, 1.2f), 0.2f);
            Stone(seat, "hraevengr_altar_name", "hraevengr_altar_text", HraevengrLabel);

            // A cold hearth of seven small stones between the rows.
            for (var n = 0; n < 7; n++)
            {
                // Seven stones 360/7 ≈ 51.4° apart on a 1.3 m circle. Here x uses cos, unlike the
                // rings above.
                var turn = n * Mathf.PI * 2f / 7f;
                Part(container, "Hearth" + n, stone, new Vector3(Mathf.Cos(turn) * 1.3f, 0f, Mathf.Sin(turn) * 1.3f),
                    Quaternion.Euler(0f, 40f * n, 0f), new Vector3(0.35f, 0.3f, 0.35f), 0.1f);
            }

            // Added after the parts, so the leveller is a child of the same container.
            HighSeatGround(container);

            // ExteriorRadius 13 covers the posts, the seat and the 12.5 m levelled circle, and
            // MaxTerrainDelta 3 allows rougher ground than the meadow and swamp places.
            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Mountain,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 13f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 3f,
                MinAltitude = 1f,
                InForest = false,
                Group = HraevengrPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo("Built the Cold High Seat: a broken high seat of " + stone.From + " at the end of two rows of " +
                posts + " hall posts, with a cold hearth between them, set in the mountains.");
            return true;
        }

        /// <summary>
        /// Levels the ground under the hall so the seat does not sit in a
        /// slope.
        /// </summary>
        private static void HighSeatGround(GameObject container)
        {
            // The leveller is centred at z 1.8, so its 12.5 m radius reaches from z -10.7 to 14.3
            // and covers both rows of posts and the seat at 10.6.
            var ground = new GameObject("MP_HighSeatGround");
            ground.transform.SetParent(container.transform, false);
            ground.transform.localPosition = new Vector3(0f, -0.05f, 1.8f);
            ground.transform.localRotation = Quaternion.identity;
            var leveller = ground.AddComponent<TerrainModifier>();
            if (leveller == null)
            {
                Plugin.Log.LogWarning("Could not add a terrain leveller to the Cold High Seat, so on a slope the seat can sit in the ground.");
                return;
            }
            // Flagged as a world modification rather than a player's, with no painting. The
            // smoothing reaches 5 m past the level edge, out to 17.5 m.
            leveller.m_playerModifiction = false;
            leveller.m_useTerrainCompiler = false;
            leveller.m_sortOrder = 0;
            leveller.m_levelOffset = 0f;
            leveller.m_level = true;
            leveller.m_levelRadius = HighSeatLevelRadius;
            leveller.m_square = false;
            leveller.m_smooth = true;
            leveller.m_smoothRadius = 17.5f;
            leveller.m_smoothPower = 3f;
            leveller.m_paintCleared = false;
            leveller.m_paintHeightCheck = false;
            leveller.m_paintRadius = 0f;
            leveller.m_paintStrength = 0f;
        }

        /// <summary>
        /// The sea altar is only placed while Living Water is on and the sea
        /// altar is enabled.
        /// </summary>
        internal static bool KrakenAltarsOn
        {
            // Both switches must be on, and a missing SeaAltar.Enabled entry counts as off.
            get { return LivingWater.On && SeaAltar.Enabled != null && SeaAltar.Enabled.Value; }
        }

        /// <summary>
        /// The scale that turns a mesh dimension into the wanted size.
        /// </summary>
        private static float Fit(float want, float have)
        {
            // Gives the scale that makes a mesh dimension a wanted size: wanting 14 m from a 2 m
            // mesh gives 7. The divisor is never taken below 0.01.
            return want / Mathf.Max(StepBudget, have);
        }

        private static bool RegisterKrakenAltar()
        {
            var stone = FindRock();
            if (stone == null)
            {
                Plugin.Log.LogWarning("The game has no rock to build the sea altar from, so the Kraken can only be called with bait.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(KrakenPrefab);
            if (container == null) return false;

            // All sea altar parts sit under this Shrine child rather than directly under the
            // container, with SeaAltarRise on it.
            var shrine = new GameObject("Shrine");
            shrine.transform.SetParent(container.transform, false);
            shrine.AddComponent<SeaAltarRise>();
            // The sizes below are absolute metres turned into scales with Fit, since the rock
            // mesh's own size varies.
            var size = stone.Mesh.bounds.size;

            // Seven rune stones rising out of deep water around a platform.
            var angles = new[] { 0f, 52f, 101f, 155f, 206f, 258f, 309f };
            // Each rune stone is made heights[k] + 30 m tall and sunk 30 m, so roughly heights[k]
            // stands above the shrine's origin: 10.5 m for stone 0.
            var heights = new[] { 10.5f, 8f, 12f, 9f, 10f, 7.5f, 11.5f };
            for (var k = 0; k < angles.Length; k++)
            {
                var bearing = angles[k] * Mathf.Deg2Rad;
                // All seven stand 22 m out, inside ExteriorRadius 28.
                var at = new Vector3(Mathf.Sin(bearing) * 22f, 0f, Mathf.Cos(bearing) * 22f);
                var lay = Quaternion.Euler(k % 2 == 0 ? 4f : -5f, angles[k] + 17f * k, k % 3 == 0 ? 6f : -3f);
                // Stones are 2.8 m wide and 2.3 m deep whatever the rock mesh measures.
                var scale = new Vector3(Fit(2.8f, size.x), Fit(heights[k] + 30f, size.y), Fit(2.3f, size.z));
                Centred(shrine, "RuneStone" + k, stone, at, lay, scale, 30f, true);
            }

            var platform = new Vector3(Fit(14f, size.x), Fit(31f, size.y), Fit(14f, size.z));
            // 31 m tall and sunk 30.4, so the platform's lowest corner sits 30.4 m down and its
            // top is about 0.6 m above the origin.
            Centred(shrine, "Platform", stone, Vector3.zero, Quaternion.Euler(0f, 23f, 0f), platform, 30.4f, true);

            var seaStone = new Vector3(Fit(2.2f, size.x), Fit(4.2f, size.y), Fit(1.4f, size.z));
            // A negative sink lifts the lowest corner to 0.6 m, about the platform's top. The 0.6
            // in the position has no effect, because Part cancels the given height. SeaAltar goes
            // on this stone.
            Centred(shrine, "SeaStone", stone, new Vector3(0f, 0.6f, 0f), Quaternion.Euler(0f, 40f, 4f), seaStone, -0.6f, true)
                .AddComponent<SeaAltar>();

            var glow = new GameObject("SeaGlow");
            glow.transform.SetParent(shrine.transform, false);
            glow.transform.localPosition = new Vector3(0f, 3.5f, 0f);
            var lamp = glow.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.35f, 0.85f, 0.75f);
            // The 30 m range covers the 22 m ring of stones.
            lamp.range = 30f;
            lamp.intensity = 0.7f;
            lamp.shadows = LightShadows.None;

            // Ocean spots between -1000 and -24 in altitude keep it to deep water. ClearArea is
            // off, and MinDistanceFromSimilar 2500 with Quantity 3 spreads out fewer altars than
            // the land places.
            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Ocean,
                Quantity = 3,
                MinDistance = 1500f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 2500f,
                ExteriorRadius = 28f,
                ClearArea = false,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 12f,
                MinAltitude = -1000f,
                MaxAltitude = -24f,
                InForest = false,
                Group = KrakenPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo("Built the sea altar: seven rune stones of " + stone.From +
                " rising out of deep ocean around a rock you can stand on, with the sea stone in the middle.");
            return true;
        }

        /// <summary>
        /// Drops the sea altar's pin on the local map where it was found.
        /// </summary>
        internal static void Found(Vector3 at)
        {
            // Uses Pinned, so a saved pin with the sea altar's label within 10 m stops a second
            // one.
            Pinned(at, Loc.Token(KrakenPin));
        }

        private static bool RegisterFeedingStone()
        {
            var stone = FindRock();
            if (stone == null)
            {
                Plugin.Log.LogWarning("The game has no rock to build the Feeding Stone from, so Ulfarr can only be raised from the console.");
                return false;
            }

            var container = ZoneManager.Instance.CreateLocationContainer(UlfarrPrefab);
            if (container == null) return false;

            // Nine standing stones in a ring around a flat slab.
            var angles = new[] { 18f, 55f, 96f, 139f, 181f, 222f, 264f, 301f, 339f };
            // Radii 6.1 to 6.6 m, inside ExteriorRadius 10, with heights 2 to 2.9 as the y scale
            // of narrow stones.
            var radii = new[] { 6.2f, 6.5f, 6.1f, 6.4f, 6.6f, 6.2f, 6.5f, 6.3f, 6.4f };
            var heights = new[] { 2.6f, 2.1f, 2.9f, 2.3f, 2.7f, 2.0f, 2.8f, 2.4f, 2.2f };
            for (var i = 0; i < angles.Length; i++)
            {
                var bearing = angles[i] * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(bearing) * radii[i], 0f, Mathf.Cos(bearing) * radii[i]);
                var lay = Quaternion.Euler(i % 2 == 0 ? 5f : -4f, angles[i] + 31f * i, i % 3 == 0 ? -6f : 4f);
                // Bearing plus 31° per stone for yaw, with alternating pitch and a roll that
                // changes every third stone.
                Part(container, "RingStone" + i, stone, at, lay, new Vector3(0.95f, heights[i], 0.8f), 0.5f);
            }

            // The flat slab in the middle is the part players read.
            Stone(Part(container, "FeedingStone", stone, Vector3.zero,
                Quaternion.Euler(0f, 24f, 3f), new Vector3(2.3f, 0.55f, 1.7f), 0.2f), "ulfarr_altar_name",
                "ulfarr_altar_text", UlfarrLabel);

            // Two fire pits that never go out, one each side of the slab.
            var lit = 0;
            // If the fire pit prefab is missing, the place still builds with no fires, and lit
            // stays 0 for the log.
            var fires = PrefabManager.Instance.GetPrefab(UlfarrFire);
            if (fires != null)
            {
                var spots = new[] { new Vector3(-3.1f, 0f, 0.4f), new Vector3(3.1f, 0f, -0.4f) };
                foreach (var spot in spots)
                {
                    // A full copy of the fire pit, parented to the container and renamed without
                    // the (Clone) suffix. The second fire is turned 40°.
                    var fire = UnityEngine.Object.Instantiate(fires, container.transform);
                    fire.name = UlfarrFire;
                    fire.transform.localPosition = spot;
                    fire.transform.localRotation = Quaternion.Euler(0f, 40f * lit, 0f);
                    var burning = fire.GetComponent<Fireplace>();
                    if (burning != null)
                    {
                        // Infinite fuel, and a start at full fuel, keep both fires burning.
                        burning.m_infiniteFuel = true;
                        burning.m_startFuel = burning.m_maxFuel;
                    }
                    lit++;
                }
            }

            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Mountain,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 10f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 3f,
                MinAltitude = 1f,
                InForest = false,
                Group = UlfarrPrefab,
                IconAlways = false,
                IconPlaced = false,
            };
            if (!Add(container, config)) return false;
            Plugin.Log.LogInfo("Built the Feeding Stone: a flat slab of " + stone.From + " inside a ring of nine standing stones, with " +
                               lit + " fire(s) that do not go out, set in the mountains.");
            return true;
        }

        /// <summary>
        /// The game's boss locations, which every altar keeps clear of.
        /// </summary>
        private static readonly string[] BossAltars = new[]
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance1", "FaderLocation",
        };

        /// <summary>
        /// Searched in this order by FindRock for RockMesh.
        /// </summary>
        private static readonly string[] RockSources = { "RockDolmen_1", "MountainGraveStone01" };

        // Looked up by name, since not every build of the game has them.
        private static readonly Func<ZoneSystem, ZoneSystem.ZoneLocation, Stopwatch, ZPackage, IEnumerator> Generate =
            SafeAccess.Call<Func<ZoneSystem, ZoneSystem.ZoneLocation, Stopwatch, ZPackage, IEnumerator>>(typeof(ZoneSystem),
                "GenerateLocationsTimeSliced", typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage));

        /// <summary>
        /// SafeAccess lookups that may be null when a game build lacks the member. Each user checks
        /// for null first, and Forget simply drops nothing without ZoneMade.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector2s, bool> ZoneMade =
            SafeAccess.Call<Func<ZoneSystem, Vector2s, bool>>(typeof(ZoneSystem), "IsZoneGenerated", typeof(Vector2s));

        /// <summary>
        /// The game's time budget for one step of time-sliced generation. Place lowers it for each
        /// step of its own searches.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZoneSystem, float> Budget = SafeAccess.FieldRef<ZoneSystem, float>("m_timeSlicedGenerationTimeBudget");

        // Minimap's pin list.
        private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// The places whose search is under way.
        /// </summary>
        private static readonly HashSet<string> Running = new HashSet<string>();

        /// <summary>
        /// Whether each place's boss was on the last time it was checked.
        /// </summary>
        private static readonly Dictionary<string, bool> WasOn = new Dictionary<string, bool>();

        /// <summary>
        /// Searches waiting for Drive, run strictly in the order TopUp queued them.
        /// </summary>
        private static readonly Queue<IEnumerator> Waiting = new Queue<IEnumerator>();

        /// <summary>
        /// The boss names IsReplayBoss and FelledNear accept.
        /// </summary>
        private static readonly string[] Bosses =
        {
            "MP_Mosskin", "MP_Vordr", "MP_Gravejarl", "MP_RedOne", "MP_Ulfarr", "MP_Bokr", "MP_Thogn", "MP_Hraevengr",
        };

        /// <summary>
        /// AltarNames and AltarPins are matched by index, so MP_KrakenAltar at index 7 pairs with
        /// krakenaltar_pin. Show and Place rely on this.
        /// </summary>
        static readonly string[] AltarNames =
        {
            "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar", "MP_UlfarrAltar", "MP_BokrAltar", "MP_ThognAltar", "MP_HraevengrAltar", "MP_KrakenAltar",
        };

        /// <summary>
        /// Pin label tokens for Loc, one for each entry of AltarNames at the same index.
        /// </summary>
        static readonly string[] AltarPins =
        {
            "mosskin_altar_pin", "gravejarl_altar_pin", "vordr_altar_pin", "ulfarr_altar_pin", "bokr_altar_pin", "thogn_altar_pin", "hraevengr_altar_pin", "krakenaltar_pin",
        };

        /// <summary>
        /// A mesh to copy with its materials and layer, plus the name of the prefab it came from
        /// for the log lines.
        /// </summary>
        private sealed class Look
        {
            public Mesh Mesh;
            public Material[] Materials;
            public int Layer;
            public string From;
        }

        /// <summary>
        /// One altar instance as listed: its location name, world position, and whether the game
        /// has placed it yet.
        /// </summary>
        private sealed class Spot
        {
            public string Name;
            public Vector3 Position;
            public bool Built;
        }
    }
}
