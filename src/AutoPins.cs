// Auto map pins: berry bushes, mushrooms, thistle, dungeons and caves, portals, the ship you leave, wild beehives and other deposits (tar, surtling cores, dragon eggs) get a pin when the player comes near; what is picked is crossed out until it grows back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// OrePins' sibling. Each spot is kept as an entry under a key made from its position, so the
    /// pin is found again after a reload and never made twice; the entries live in the player's own
    /// custom data. Harvest pins (berries, mushrooms, thistle, hives, deposits) are the ones the big
    /// map's button hides.
    /// </summary>
    [HarmonyPatch]
    internal static class AutoPins
    {
        /// <summary>
        /// The master switch, read through On. OnMap sets it to null after an exception, and
        /// nothing in this class assigns it again, so the rest of the session runs without new
        /// pins.
        /// </summary>
        internal static PlayerOption<bool> Enabled;
        internal static PlayerOption<bool> Berries;
        internal static PlayerOption<bool> Mushrooms;
        internal static PlayerOption<bool> Thistle;
        internal static PlayerOption<bool> Dungeons;
        internal static PlayerOption<bool> Portals;
        internal static PlayerOption<bool> Ships;
        internal static PlayerOption<bool> Beehives;
        internal static PlayerOption<bool> Deposits;
        /// <summary>
        /// The radius in metres around the player, measured on the ground plane. Tick clamps it to
        /// 5–200 and uses 30 when the option is unset, so a setting of 500 acts as 200.
        /// </summary>
        internal static PlayerOption<float> Reach;
        // Two pins of one kind are kept at least this far apart, so a patch of bushes gets one pin.
        internal static PlayerOption<float> Spacing;

        // The kinds, in the order of their settings.
        internal const int BerryKind = 1;
        internal const int MushroomKind = 2;
        internal const int ThistleKind = 3;
        internal const int DungeonKind = 4;
        internal const int PortalKind = 5;
        internal const int ShipKind = 6;
        internal const int BeehiveKind = 7;
        /// <summary>
        /// KindOf returns 0 for anything else, and KindWanted refuses 0, so an unlisted thing never
        /// gets a pin.
        /// </summary>
        internal const int DepositKind = 8;

        // The kinds that grow back or are gathered: the ones the map button hides.
        private static bool IsHarvest(int kind)
        {
            // Dungeons, portals and ships are the kinds left out, so their pins stay when the
            // button hides the rest.
            return kind == BerryKind || kind == MushroomKind || kind == ThistleKind || kind == BeehiveKind || kind == DepositKind;
        }

        /// <summary>
        /// Keyed by the exact, case-sensitive prefab name of the item a Pickable gives. A pickable
        /// whose item is missing here gets kind 0 and is never noted.
        /// </summary>
        private static readonly Dictionary<string, int> KindOfItem = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "Raspberry", BerryKind }, { "Blueberries", BerryKind }, { "Cloudberry", BerryKind }, { "Vineberry", BerryKind },
            { "Mushroom", MushroomKind }, { "MushroomYellow", MushroomKind }, { "MushroomBlue", MushroomKind },
            { "MushroomJotunPuffs", MushroomKind }, { "MushroomMagecap", MushroomKind }, { "MushroomSmokePuff", MushroomKind },
            { "Thistle", ThistleKind },
            { "Tar", DepositKind }, { "SurtlingCore", DepositKind }, { "DragonEgg", DepositKind }
        };

        // The places underground, by a part of their location name, with the name their pin carries.
        private static readonly string[][] Underground =
        {
            new[] { "SunkenCrypt", "Sunken crypt" },
            new[] { "Crypt", "Burial chambers" },
            new[] { "TrollCave", "Troll cave" },
            new[] { "MountainCave", "Frost cave" },
            new[] { "DvergrTownEntrance", "Infested mine" },
            new[] { "MorgenHole", "Morgen hole" },
            new[] { "Cave", "Cave" }
        };

        // 'S': standing with something to pick; 'P': picked, its pin crossed out until it grows back.
        private const char Standing = 'S';
        private const char Picked = 'P';

        /// <summary>
        /// One remembered spot. Key is KeyOf of the position the entry was made from. Source is the
        /// pin's name. Pin is the live map pin, and it is null until Put runs or when Load found no
        /// matching pin.
        /// </summary>
        private sealed class Entry
        {
            public int Kind;
            public char State;
            public Vector3 Pos;
            public string Source = "";
            public long Key;
            public Minimap.PinData Pin;
        }

        /// <summary>
        /// One entry per spot rounded to the metre, so two things within the same rounded metre
        /// share one entry and one pin.
        /// </summary>
        private static readonly Dictionary<long, Entry> ByKey = new Dictionary<long, Entry>();

        // What the world has shown this machine that may carry a pin: pickables, portals and wild hives.
        private static readonly HashSet<Component> Known = new HashSet<Component>();
        /// <summary>
        /// Destroyed components are collected here while Known is walked, because the set cannot
        /// change during the loop. They are removed after it.
        /// </summary>
        private static readonly List<Component> Gone = new List<Component>();

        private const string DataKey = "CysaRa_AutoPins";
        private const float Every = 3f;

        /// <summary>
        /// The Time.time at which Tick next does its work.
        /// </summary>
        private static float _next;
        private static bool _adding;
        /// <summary>
        /// Tick reloads when the local player or the map object differs from these, for example
        /// after switching character.
        /// </summary>
        private static Player _loadedFor;
        private static Minimap _mapFor;
        /// <summary>
        /// Set whenever an entry is made, dropped, renamed or changes state. Tick saves once at the
        /// end of a pass when it is set, instead of after each change.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// The last ship the player was aboard. _shipKey is the key of its pin, and 0 stands for no
        /// ship pin.
        /// </summary>
        private static Ship _ship;
        private static long _shipKey;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        // True while this class is putting a pin on the map.
        internal static bool Adding
        {
            get { return _adding; }
        }

        // A position rounded to the metre, packed into one number: the same spot gives the same key.
        private static long KeyOf(Vector3 position)
        {
            // The offset 0x100000 (1048576) lifts coordinates to non-negative values. x then fills
            // the bits from 21 up and z the low 21 bits. For (10.4, 5, -3.6), x becomes 1048586
            // and z becomes 1048572. Height is ignored, so spots stacked above each other give the
            // same key.
            long x = Mathf.RoundToInt(position.x) + 0x100000L;
            long z = Mathf.RoundToInt(position.z) + 0x100000L;
            return (x << 21) | (z & 0x1FFFFF);
        }

        // Whether the pin is one this class made.
        internal static bool Owns(Minimap.PinData pin)
        {
            if (pin == null)
            {
                return false;
            }
            // The entry's pin must be this very object, so a player's own pin at the same spot
            // does not count.
            return ByKey.TryGetValue(KeyOf(pin.m_pos), out Entry entry) && entry.Pin == pin;
        }

        // Whether the pin is one of this class's harvest pins, the ones the map button hides.
        internal static bool Harvest(Minimap.PinData pin)
        {
            // Owns has already shown that the key is present, so indexing ByKey here cannot fail.
            return Owns(pin) && IsHarvest(ByKey[KeyOf(pin.m_pos)].Kind);
        }

        /// <summary>
        /// Maps each kind to its option. An option that was never set up counts as off.
        /// </summary>
        private static bool KindWanted(int kind)
        {
            PlayerOption<bool> option;
            switch (kind)
            {
                case BerryKind: option = Berries; break;
                case MushroomKind: option = Mushrooms; break;
                case ThistleKind: option = Thistle; break;
                case DungeonKind: option = Dungeons; break;
                case PortalKind: option = Portals; break;
                case ShipKind: option = Ships; break;
                case BeehiveKind: option = Beehives; break;
                case DepositKind: option = Deposits; break;
                default: return false;
            }
            return option != null && option.Value;
        }

        /// <summary>
        /// Called both when a thing wakes and on every pass. 0 means the thing never gets a pin.
        /// </summary>
        internal static int KindOf(Component thing)
        {
            if (thing is Pickable pickable)
            {
                return pickable.m_itemPrefab != null && KindOfItem.TryGetValue(pickable.m_itemPrefab.name, out int kind) ? kind : 0;
            }
            if (thing is TeleportWorld)
            {
                return PortalKind;
            }
            if (thing is Beehive)
            {
                // Only a hive nobody built is wild.
                Piece piece = thing.GetComponent<Piece>();
                return piece == null || piece.m_creator == 0L ? BeehiveKind : 0;
            }
            return 0;
        }

        /// <summary>
        /// The three Awake postfixes feed Note. Things are gathered as they wake, so Tick walks
        /// this set instead of searching the scene.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
        private static void NotedPickable(Pickable __instance)
        {
            Note(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
        private static void NotedPortal(TeleportWorld __instance)
        {
            Note(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Awake))]
        private static void NotedHive(Beehive __instance)
        {
            Note(__instance);
        }

        private static void Note(Component thing)
        {
            // Only the kind is checked here, not the settings. Turning a kind on later still finds
            // things noted earlier.
            if (thing != null && KindOf(thing) > 0)
            {
                Known.Add(thing);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        private static void OnMap(Minimap __instance)
        {
            // Minimap.Update runs every frame, and this skips any Minimap that is not the current
            // instance.
            if (__instance == null || __instance != Minimap.instance)
            {
                return;
            }
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Enabled = null;
                Plugin.Log.LogWarning("Auto map pins tripped up and stop for this session; the pins already made stay. " + e.Message);
            }
        }

        internal static void Tick()
        {
            // The work runs at most once every Every seconds. _next is set before the null checks,
            // so a pass without a player still waits the full interval.
            if (!On || Time.time < _next)
            {
                return;
            }
            _next = Time.time + Every;
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null)
            {
                return;
            }
            if (player != _loadedFor || map != _mapFor)
            {
                Load(player, map);
            }

            // Reach is clamped each pass, since the option can change while playing.
            float within = Reach == null ? 30f : Mathf.Clamp(Reach.Value, 5f, 200f);
            Vector3 here = player.transform.position;
            Gone.Clear();
            foreach (Component thing in Known)
            {
                if (thing == null)
                {
                    Gone.Add(thing);
                    continue;
                }
                Vector3 at = thing.transform.position;
                // Distance is measured on the ground plane only. A thing 20 m straight below a
                // player with reach 30 still counts.
                if (Utils.DistanceXZ(here, at) > within)
                {
                    continue;
                }
                int kind = KindOf(thing);
                if (!KindWanted(kind))
                {
                    continue;
                }
                Pickable pickable = thing as Pickable;
                // Only pickables can be picked. Portals and hives are always marked standing.
                bool picked = pickable != null && pickable.GetPicked();
                string name = thing is TeleportWorld portal ? PortalName(portal) : Named(thing);
                Mark(map, kind, at, name, picked ? Picked : Standing);
            }
            foreach (Component thing in Gone)
            {
                Known.Remove(thing);
            }
            Gone.Clear();

            // Dungeons and caves are not in Known. They are read from the zone system's locations
            // instead.
            if (KindWanted(DungeonKind))
            {
                MarkUnderground(map, here, within);
            }
            if (KindWanted(ShipKind))
            {
                MarkShip(map, player);
            }
            if (_dirty)
            {
                Save(player);
            }
        }

        // Puts or updates the pin of one spot. A new spot within Spacing of a pin of its kind is
        // taken as covered by that one.
        private static void Mark(Minimap map, int kind, Vector3 at, string name, char state)
        {
            long key = KeyOf(at);
            if (!ByKey.TryGetValue(key, out Entry entry))
            {
                // A new entry needs a standing thing with a name that no pin of its kind covers. A
                // bush first seen already picked gets no pin until it grows back.
                if (state == Picked || string.IsNullOrEmpty(name) || Spaced(kind, at))
                {
                    return;
                }
                entry = new Entry { Kind = kind, State = state, Pos = at, Source = name, Key = key };
                ByKey[key] = entry;
                _dirty = true;
            }
            // This runs for existing entries too. A portal's new tag, or a pickable's name read in
            // another language, renames both the entry and its pin.
            if (entry.Source != name && !string.IsNullOrEmpty(name))
            {
                // A portal renamed: the pin follows its tag.
                entry.Source = name;
                if (entry.Pin != null)
                {
                    entry.Pin.m_name = name;
                }
                _dirty = true;
            }
            // A loaded entry that found no pin, or a brand-new one, gets its pin now.
            if (entry.Pin == null)
            {
                entry.Pin = Put(map, entry);
            }
            if (entry.State != state)
            {
                entry.State = state;
                _dirty = true;
            }
            // The cross is set both ways. A regrown bush loses it, and a picked one gains it.
            if (entry.Pin != null && entry.Pin.m_checked != (state == Picked))
            {
                entry.Pin.m_checked = state == Picked;
            }
        }

        private static bool Spaced(int kind, Vector3 at)
        {
            // A Spacing of 0 or less turns the check off. With Spacing 20, a berry bush 12 m from
            // a pinned berry spot makes no entry. A mushroom at the same distance still does,
            // since only the same kind counts.
            float spacing = Spacing != null ? Mathf.Max(0f, Spacing.Value) : 0f;
            if (spacing <= 0f)
            {
                return false;
            }
            // All entries are scanned, including ones far from the player, so a pin made on an
            // earlier visit still covers the area.
            foreach (Entry entry in ByKey.Values)
            {
                if (entry.Kind == kind && Utils.DistanceXZ(entry.Pos, at) < spacing)
                {
                    return true;
                }
            }
            return false;
        }

        private static void MarkUnderground(Minimap map, Vector3 here, float within)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return;
            }
            // The player's zone and its eight neighbours are looked up. A player in zone (4,-2)
            // checks zones 3 to 5 by -3 to -1, and each zone holds at most one location instance
            // here.
            Vector2s zone = ZoneSystem.GetZone(here);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!zones.m_locationInstances.TryGetValue(new Vector2s(zone.x + dx, zone.y + dz), out ZoneSystem.LocationInstance instance)
                        || instance.m_location == null || Utils.DistanceXZ(here, instance.m_position) > within)
                    {
                        continue;
                    }
                    string location = instance.m_location.m_prefabName ?? "";
                    foreach (string[] kind in Underground)
                    {
                        // This is a case-insensitive substring test where the first match wins.
                        // "SunkenCrypt" must come before "Crypt", and "TrollCave" and
                        // "MountainCave" before "Cave", or they would get the shorter names.
                        if (location.IndexOf(kind[0], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Mark(map, DungeonKind, instance.m_position, kind[1], Standing);
                            break;
                        }
                    }
                }
            }
        }

        // The ship the player steps off gets a pin where it lies; boarding it again takes it away.
        private static void MarkShip(Minimap map, Player player)
        {
            // While the player is aboard, the ship is remembered and any older ship pin is taken
            // off.
            Ship ship = Ship.GetLocalShip();
            if (ship != null)
            {
                if (_shipKey != 0L)
                {
                    Drop(map, _shipKey);
                    _shipKey = 0L;
                }
                _ship = ship;
                return;
            }
            if (_ship == null)
            {
                return;
            }
            Vector3 at = _ship.transform.position;
            // The pin waits until the player is 10 m from the ship, so stepping onto the deck for
            // a moment makes no pin.
            if (Utils.DistanceXZ(player.transform.position, at) < 10f)
            {
                return;
            }
            long key = KeyOf(at);
            // A different key means the ship drifted to another metre or has no pin yet. The old
            // pin is dropped before the new one is made.
            if (key != _shipKey)
            {
                if (_shipKey != 0L)
                {
                    Drop(map, _shipKey);
                }
                _shipKey = key;
                Mark(map, ShipKind, at, Named(_ship), Standing);
            }
        }

        private static void Drop(Minimap map, long key)
        {
            // A key with no entry leaves the map unchanged.
            if (!ByKey.TryGetValue(key, out Entry entry))
            {
                return;
            }
            if (entry.Pin != null)
            {
                map.RemovePin(entry.Pin);
            }
            ByKey.Remove(key);
            _dirty = true;
        }

        private static string PortalName(TeleportWorld portal)
        {
            string tag = portal.GetText();
            // An untagged portal falls back to its piece name.
            return string.IsNullOrEmpty(tag) ? Named(portal) : tag;
        }

        private static string Named(Component thing)
        {
            // A pickable uses its hover name, then the item's shared name, then the prefab name.
            // Anything else uses its piece name, then the prefab name. The result goes through
            // Localization when it exists.
            string name = "";
            if (thing is Pickable pickable)
            {
                name = pickable.GetHoverName();
                if (string.IsNullOrEmpty(name) && pickable.m_itemPrefab != null)
                {
                    ItemDrop drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                    name = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared.m_name : pickable.m_itemPrefab.name;
                }
            }
            else
            {
                Piece piece = thing.GetComponent<Piece>();
                name = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : Utils.GetPrefabName(thing.gameObject);
            }
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        private static Minimap.PinData Put(Minimap map, Entry entry)
        {
            // A pin the player already has at the spot with the same name is taken as this one.
            foreach (Minimap.PinData pin in map.m_pins)
            {
                // The match needs a saved pin with owner 0, the same name and the same metre key.
                // A pin the player already has is reused, so no second pin is made.
                if (pin != null && pin.m_save && pin.m_ownerID == 0L && pin.m_name == entry.Source && KeyOf(pin.m_pos) == entry.Key)
                {
                    return pin;
                }
            }
            // Adding reads true only inside the AddPin call. The finally resets it even when
            // AddPin throws.
            _adding = true;
            try
            {
                // The pin is saved with the map and starts crossed out when the spot is already
                // picked.
                return map.AddPin(entry.Pos, Minimap.PinType.Icon3, entry.Source, true, entry.State == Picked, 0L, default(Splatform.PlatformUserID));
            }
            finally
            {
                _adding = false;
            }
        }

        // Takes off every pin this class made, and forgets them.
        internal static int ClearPins(Minimap map)
        {
            // Only pins present on the map are counted. Entries whose pin was missing are
            // forgotten silently.
            int cleared = 0;
            foreach (Entry entry in ByKey.Values)
            {
                if (map != null && entry.Pin != null)
                {
                    map.RemovePin(entry.Pin);
                    cleared++;
                }
            }
            // Known is left alone, so while On is true, things in reach are pinned again on the
            // next pass.
            ByKey.Clear();
            _shipKey = 0L;
            if (Player.m_localPlayer != null)
            {
                // The stored data is removed too, so a reload does not bring the entries back.
                Player.m_localPlayer.m_customData.Remove(DataKey);
            }
            Plugin.Log.LogInfo("Auto map pins: cleared " + cleared + " pins from your map.");
            return cleared;
        }

        // The entries are kept in the player's custom data as key,kind,state,x,z,name lines.
        private static void Load(Player player, Minimap map)
        {
            // The player and map are recorded before the data check, so a player without data is
            // loaded only once.
            _loadedFor = player;
            _mapFor = map;
            ByKey.Clear();
            _shipKey = 0L;
            _ship = null;
            if (!player.m_customData.TryGetValue(DataKey, out string data) || string.IsNullOrEmpty(data))
            {
                return;
            }
            foreach (string line in data.Split('\n'))
            {
                // The line is split into at most six parts, so a name holding commas stays whole
                // in the last part.
                string[] parts = line.Split(new[] { ',' }, 6);
                if (parts.Length < 6
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || parts[2].Length != 1)
                {
                    continue;
                }
                // The stored key field is not read. The key is worked out again from x and z, with
                // height 0 until a matching pin gives the real position.
                Vector3 at = new Vector3(x, 0f, z);
                Entry entry = new Entry { Kind = kind, State = parts[2][0], Pos = at, Source = parts[5], Key = KeyOf(at) };
                foreach (Minimap.PinData pin in map.m_pins)
                {
                    // Unlike Put, this match does not check the owner. A saved pin with the same
                    // name in the same metre is linked to the entry.
                    if (pin != null && pin.m_save && pin.m_name == entry.Source && KeyOf(pin.m_pos) == entry.Key)
                    {
                        entry.Pin = pin;
                        entry.Pos = pin.m_pos;
                        break;
                    }
                }
                // An entry whose pin is gone gets a new one when the player next comes near.
                ByKey[entry.Key] = entry;
                if (entry.Kind == ShipKind)
                {
                    // The ship left last time: boarding any ship takes its pin away.
                    _shipKey = entry.Key;
                }
            }
        }

        private static void Save(Player player)
        {
            // Cleared first, so changes made during a later pass set it again.
            _dirty = false;
            StringBuilder data = new StringBuilder();
            foreach (Entry entry in ByKey.Values)
            {
                if (data.Length > 0)
                {
                    data.Append('\n');
                }
                // Each line reads key, kind, state, x, z, name. The coordinates keep one decimal,
                // so x = 12.34 is stored as 12.3.
                data.Append(entry.Key.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.Kind.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.State).Append(',')
                    .Append(entry.Pos.x.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.Pos.z.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                    .Append((entry.Source ?? "").Replace('\n', ' '));
            }
            player.m_customData[DataKey] = data.ToString();
        }
    }
}
