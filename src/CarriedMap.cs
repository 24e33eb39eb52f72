using System.Collections.Generic;
using System;
using System.IO;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CarriedMap
    {
        internal const string PrefabName = "MP_CarriedMap";
        internal const string LandKey = "MP_map_land";
        internal const string PinsKey = "MP_map_pins";
        internal const string RoadsKey = "MP_map_roads";
        internal const string DrawnByKey = "MP_map_by";

        // Longer routes are cut off at this many points.
        internal const int MaxRoadPoints = 300;
        internal const int MaxRoutes = 24;

        // The map is a clone of the leather scraps, so it already knows how to be made, weighs what they weigh,
        // keeps them out of the world when dropped, and picks up like every other item.
        private const string BaseItem = "LeatherScraps";
        private const string TablePiece = "piece_cartographytable";

        // One hide scraped thin: cheap enough to share and cheap enough to make that no one carries a spare.
        private const int LeatherCost = 1;

        // Enough to mark a route and the places along it, short enough that the bag is never the thing that fills.
        private const int MaxPins = 30;

        // Pins the reader knows that are copied onto a card when it is drawn.
        private const int MaxCopied = 20;

        private const int MaxNameLength = 24;
        internal static readonly List<List<Vector3>> Routes = new();
        private static readonly List<Minimap.PinData> Stashed = new();
        private static readonly List<Minimap.PinData> Mine = new();
        private static readonly AccessTools.FieldRef<Minimap, System.Collections.BitArray> ExploredOf
            = SafeAccess.FieldRef<Minimap, System.Collections.BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsOf
            = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        private static readonly AccessTools.FieldRef<MapTable, ZNetView> ViewOf
            = SafeAccess.FieldRef<MapTable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Minimap, Dictionary<Vector3, Minimap.PinData>> PlacesOf
            = SafeAccess.FieldRef<Minimap, Dictionary<Vector3, Minimap.PinData>>("m_locationPins");
        private static readonly System.Action<Minimap> UpdatePings
            = SafeAccess.Call<System.Action<Minimap>>(typeof(Minimap), "UpdatePingPins");
        private static readonly System.Action<Minimap> UpdateShouts
            = SafeAccess.Call<System.Action<Minimap>>(typeof(Minimap), "UpdateShoutPins");
        private static readonly System.Action<Minimap, float> UpdatePlaces
            = SafeAccess.Call<System.Action<Minimap, float>>(typeof(Minimap), "UpdateLocationPins");
        private static bool _liveFailed;
        private static int _closedFrame = -10;

        // What was read from, the image on it, and the image put back afterwards.
        private static ItemDrop.ItemData _item;
        private static Minimap _map;
        private static Texture2D _fog;
        private static Material _material;
        private static Texture _oldFog;
        private static bool _showing;
        private static bool _opening;
        // Held only around our own writes into the list, so the guard keyed on _showing passes those through.
        private static bool _adding;
        private static int _openedFrame;
        private static Canvas _lift;
        private static bool _liftAdded;
        private static bool _liftWasOver;
        private static int _liftWasOrder;
        private static bool _liftFailed;
        private static Canvas _hud;
        private static bool _hudAdded;
        private static bool _hudWasOver;
        private static int _hudWasOrder;
        private static readonly int KeepItInHandTiming = Timing.Part("Carried maps after Minimap.Update");

        internal static bool Allowed
        {
            get { return Plugin.CarriedMaps != null && Plugin.CarriedMaps.Value; }
        }

        internal static bool HideMarker
        {
            get { return Plugin.HideOwnMapMarker != null && Plugin.HideOwnMapMarker.Value; }
        }

        internal static bool Showing
        {
            get { return _showing; }
        }

        // The arrow means "you are drawing here", which is true nowhere near either a big map or a table.
        internal static bool HidesMarkerHere(bool showing, bool noMap, bool tablesOnly)
        {
            return showing || noMap || tablesOnly;
        }

        // Whether the pin is one put away while a card is showing.
        internal static bool Holds(Minimap.PinData pin)
        {
            return pin != null && _showing && Stashed.Contains(pin);
        }

        internal static void Forget(Minimap.PinData pin)
        {
            // Removal only happens while a card shows, since Stashed is empty otherwise and is
            // cleared on close.
            if (pin == null || !_showing) return;

            Stashed.Remove(pin);
        }

        internal static bool Opening
        {
            get { return _opening; }
        }

        // Made before the item database is ready. Jotunn refuses an item prefab added once the database has
        // loaded, so this runs at startup.
        internal static void Register()
        {
            // The clone has to happen before the database loads; a null prefab leaves the feature
            // off for the session without throwing.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseItem);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone the leather scraps; the carried map will be unavailable.");
                return;
            }

            var item = prefab.GetComponent<ItemDrop>();
            var shared = item != null && item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared != null)
            {
                shared.m_name = Loc.Token("carto_map_name");
                shared.m_description = Loc.Token("carto_map_desc");
                // One per slot, because each card carries its own data in m_customData and
                // stacking would merge different maps.
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.5f;
                // Paper goes through portals.
                shared.m_teleportable = true;

                var icon = TableIcon();
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                }
            }

            if (ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                Plugin.Log.LogInfo("Registered the carried map.");
            }
        }

        // The table's own icon, so the card reads as the table's work.
        private static Sprite TableIcon()
        {
            var table = PrefabManager.Instance.GetPrefab(TablePiece);
            var piece = table != null ? table.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        // The carried map is recognised by what it was spawned from, which no item name can collide with.
        internal static bool IsMap(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }

        // The map has to close when the item in our bag is gone.
        private static bool StillCarried(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            return inventory != null && inventory.ContainsItem(item);
        }

        // Which world the picture belongs to, so a card from another world is not drawn over this one.
        private static int Seed()
        {
            return ZNet.World != null ? ZNet.World.m_seed : 0;
        }

        // Sets the land on a map from what this character has travelled, so a map made at a table draws what was
        // known then. False when there is nothing to copy.
        internal static bool Stamp(ItemDrop.ItemData item)
        {
            var map = Minimap.instance;
            if (map == null || item == null || ExploredOf == null) return false;

            var explored = ExploredOf(map);
            var size = map.m_textureSize;
            // The explored bitmap must cover the whole square texture, and a minimap smaller than
            // the coarsest grid is refused rather than drawn at under one pixel a cell.
            if (explored == null || size < CoarsestGrid || explored.Length < size * size) return false;

            var land = PackLand(explored, size, Seed());
            if (land == null) return false;

            // The land is always replaced, while pins are merged in CopyKnownPins. A redraw
            // therefore updates the terrain but keeps the marks already on the card.
            item.m_customData[LandKey] = land;
            var player = Player.m_localPlayer;
            if (player != null) item.m_customData[DrawnByKey] = player.GetPlayerName();
            CopyKnownPins(item, map);
            return true;
        }

        // Only saved markers a person could have set down. Deaths, beds, shouts, players, events and pings
        // never go onto a card.
        internal static bool Copies(Minimap.PinData pin)
        {
            if (pin == null || !pin.m_save) return false;

            switch (pin.m_type)
            {
                case Minimap.PinType.Death:
                case Minimap.PinType.Bed:
                case Minimap.PinType.Shout:
                case Minimap.PinType.None:
                case Minimap.PinType.Player:
                case Minimap.PinType.RandomEvent:
                case Minimap.PinType.Ping:
                case Minimap.PinType.EventArea:
                    return false;
                default:
                    return true;
            }
        }

        private static bool OnPaper(List<Mark> marks, Minimap.PinData pin)
        {
            foreach (var m in marks)
            {
                // Two pins count as the same when they share a type and lie within 2 metres on the
                // ground, so repeated redraws do not stack copies of one place.
                if (m.Type == pin.m_type && Utils.DistanceXZ(m.Pos, pin.m_pos) < 2f) return true;
            }

            return false;
        }

        // Adds the nearest pins the reader knows to the card, skipping those already on it.
        private static void CopyKnownPins(ItemDrop.ItemData item, Minimap map)
        {
            // While a card shows, the map's own pins sit in Stashed rather than in the live list.
            // The pins copied onto the new card are therefore still the reader's, not the card's.
            var source = _showing ? Stashed : PinsOf != null ? PinsOf(map) : null;
            if (source == null) return;

            var marks = UnpackPins(item);
            var fresh = new List<Minimap.PinData>();
            foreach (var pin in source)
            {
                if (!Copies(pin) || OnPaper(marks, pin) || fresh.Contains(pin)) continue;

                fresh.Add(pin);
            }

            // This stops early when the card already holds MaxCopied marks, so a redraw never adds
            // pins to a full card and the existing marks keep their places.
            if (fresh.Count == 0 || marks.Count >= MaxCopied) return;

            var player = Player.m_localPlayer;
            var from = player != null ? player.transform.position : Vector3.zero;
            // The list is sorted by ground distance from the player, so when only some fit, the
            // nearest pins win. With no player the sort falls back to the world origin.
            fresh.Sort((a, b) => Utils.DistanceXZ(a.m_pos, from).CompareTo(Utils.DistanceXZ(b.m_pos, from)));

            foreach (var pin in fresh)
            {
                if (marks.Count >= MaxCopied) break;

                marks.Add(new Mark {
                    Name = pin.m_name ?? "",
                    Pos = new Vector3(pin.m_pos.x, 0f, pin.m_pos.z),
                    Type = pin.m_type,
                    Checked = pin.m_checked
                });
            }

            item.m_customData[PinsKey] = PackMarks(marks);
        }

        // The coarsest grid a card is allowed.
        private const int CoarsestGrid = 64;

        // The finest grid a card is given, so a small minimap is not drawn in chunky cells when there is room.
        private const int FinestGrid = 256;

        // How many packed bytes one card's land may take. The picture is redrawn on a coarser grid until it fits,
        // so exploring a world further never quietly loses its land off the edges of the card.
        private const int LandBudget = 3 * 1024;

        private static string PackLand(System.Collections.BitArray explored, int size, int seed)
        {
            // A cell that cannot be one pixel of the card has no picture to speak of, so start no finer than that.
            var grid = FinestGrid;
            // The grid is a power of two no larger than the minimap texture. For a 2048 texture it
            // stays 256, so each card cell covers 8 texture pixels a side; for a 128 texture it
            // halves once to 128.
            while (grid > size)
            {
                grid /= 2;
            }

            var cells = Cells(explored, size, grid);
            var packed = Pack(cells, grid, seed);

            // Finer detail goes first; the world as a whole is the last thing to be lost.
            while (packed.Length > LandBudget && grid > CoarsestGrid)
            {
                cells = Shrink(cells, grid);
                grid /= 2;
                packed = Pack(cells, grid, seed);
            }

            return Convert.ToBase64String(packed);
        }

        // A cell is shown as soon as one of the pixels it covers has been explored.
        private static bool[] Cells(System.Collections.BitArray explored, int size, int grid)
        {
            // The span is size divided by grid, rounded down. When size is not a multiple of grid,
            // the trailing rows and columns map past the grid and are skipped by the checks below.
            // Example: size 300 and grid 256 give span 1, so pixels 256 to 299 are dropped.
            var span = Mathf.Max(1, size / grid);
            var cells = new bool[grid * grid];

            for (var y = 0; y < size; y++)
            {
                var row = y / span;
                if (row >= grid) continue;

                var index = y * size;
                var rowOut = row * grid;

                for (var x = 0; x < size; x++)
                {
                    if (!explored[index + x]) continue;

                    var column = x / span;
                    if (column < grid) cells[rowOut + column] = true;
                }
            }

            return cells;
        }

        // One cell stands for four: anything explored in any of them is kept, so a map only ever grows as it packs down.
        private static bool[] Shrink(bool[] cells, int grid)
        {
            var half = grid / 2;
            var smaller = new bool[half * half];

            for (var y = 0; y < grid; y++)
            {
                var row = (y / 2) * half;
                for (var x = 0; x < grid; x++)
                {
                    if (cells[y * grid + x]) smaller[row + x / 2] = true;
                }
            }

            return smaller;
        }

        private static int GridCode(int grid)
        {
            // This is log2 of the grid, counting the halvings down to 1. For example 256 gives 8
            // and 64 gives 6. Unpack accepts codes 4 to 10 only, so grids from 16 to 1024
            // round-trip.
            var code = 0;
            for (var n = grid; n > 1; n >>= 1)
            {
                code++;
            }

            return code;
        }

        // Format 1: one byte of version, the exponent of the grid (4..10), four bytes of seed, then run lengths from
        // unexplored as base-128 numbers with a continuation bit.
        private static byte[] Pack(bool[] cells, int grid, int seed)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)1);
                writer.Write((byte)GridCode(grid));
                writer.Write(seed);

                // Runs alternate, starting with unexplored. A card that opens on explored land
                // begins with a run of zero, which is why WriteRun must accept 0.
                var state = false;
                var run = 0;

                for (var i = 0; i < cells.Length; i++)
                {
                    if (cells[i] == state)
                    {
                        run++;
                        continue;
                    }

                    WriteRun(writer, run);
                    state = cells[i];
                    run = 1;
                }

                // The last run is written even when it is long, so the runs always add up to grid
                // squared. Unpack also stops filling at the cell count, so a stray trailing run
                // cannot overflow.
                WriteRun(writer, run);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// This writes base-128, low seven bits first, with the high bit meaning more follows. For
        /// example 300 is written as 0xAC 0x02, and any run below 128 takes a single byte.
        /// </summary>
        private static void WriteRun(BinaryWriter writer, int run)
        {
            var left = (uint)run;
            while (left >= 0x80)
            {
                writer.Write((byte)(left & 0x7F | 0x80));
                left >>= 7;
            }

            writer.Write((byte)left);
        }

        // False for a card that is not ours, so a corrupt save draws nothing instead of a false map.
        private static bool Unpack(string text, out bool[] cells, out int grid, out int seed)
        {
            cells = null;
            grid = 0;
            seed = 0;
            if (string.IsNullOrEmpty(text)) return false;

            try
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(text), false))
                using (var reader = new BinaryReader(stream))
                {
                    if (reader.ReadByte() != 1) return false;

                    var code = reader.ReadByte();
                    if (code < 4 || code > 10) return false;

                    grid = 1 << code;
                    seed = reader.ReadInt32();
                    cells = new bool[grid * grid];

                    var at = 0;
                    var state = false;

                    while (stream.Position < stream.Length && at < cells.Length)
                    {
                        var run = ReadRun(reader, stream);
                        if (run < 0) return false;

                        // A run that reaches past the end is clipped at the cell count. Cells
                        // never covered by a run stay unexplored, so a short stream still gives a
                        // usable picture.
                        var end = Mathf.Min(at + run, cells.Length);
                        if (state)
                        {
                            for (var i = at; i < end; i++) cells[i] = true;
                        }

                        at = end;
                        state = !state;
                    }

                    return true;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("Could not read the land on a carried map: " + exception.Message);
            }

            return false;
        }

        // -1 for a number too long or cut off.
        private static int ReadRun(BinaryReader reader, MemoryStream stream)
        {
            var shift = 0;
            var run = 0;

            // At most five bytes are read (shifts 0 to 28). A value whose continuation bit is
            // still set after that returns -1, and so does a stream that ends mid-number, so the
            // card reads as unreadable.
            while (stream.Position < stream.Length && shift <= 28)
            {
                var b = reader.ReadByte();
                run |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) return run;
                shift += 7;
            }

            return -1;
        }

        private static Texture2D Fog(bool[] cells, int grid)
        {
            // The texture is grid by grid pixels, while the large map stretches it; bilinear
            // filtering blurs the coarse cell edges. It is destroyed in Close, and each Open makes
            // a new one.
            var texture = new Texture2D(grid, grid, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // The fog texture marks explored cells with red at zero and unexplored cells with full
            // white. Whatever the map material reads from _FogTex depends on that split, so these
            // two colours must stay distinct in the red channel.
            var explored = new Color32(0, 255, 255, 255);
            var unexplored = new Color32(255, 255, 255, 255);
            var pixels = new Color32[cells.Length];

            for (var i = 0; i < cells.Length; i++)
            {
                pixels[i] = cells[i] ? explored : unexplored;
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        private static string PackPins(List<Minimap.PinData> pins)
        {
            var marks = new List<Mark>(pins.Count);
            foreach (var pin in pins)
            {
                marks.Add(new Mark { Name = pin.m_name, Pos = pin.m_pos, Type = pin.m_type, Checked = pin.m_checked });
            }

            return PackMarks(marks);
        }

        private static string PackMarks(List<Mark> marks)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)1);

                // Past MaxPins the extra marks are dropped silently, so the count always fits in
                // the one count byte.
                var count = Mathf.Min(marks.Count, MaxPins);
                writer.Write((byte)count);

                for (var i = 0; i < count; i++)
                {
                    var mark = marks[i];
                    var name = mark.Name ?? "";
                    // Names are cut to MaxNameLength characters before writing. BinaryWriter
                    // prefixes each string with its length, so the reader needs no separate limit.
                    if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

                    writer.Write(name);
                    writer.Write(mark.Pos.x);
                    writer.Write(mark.Pos.z);
                    writer.Write((byte)mark.Type);
                    writer.Write(mark.Checked);
                }

                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        // A card whose markers cannot all be read keeps the ones read before the fault.
        private static List<Mark> UnpackPins(ItemDrop.ItemData item)
        {
            var marks = new List<Mark>();
            if (item == null || !item.m_customData.TryGetValue(PinsKey, out var text) || string.IsNullOrEmpty(text))
            {
                return marks;
            }

            try
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(text), false))
                using (var reader = new BinaryReader(stream))
                {
                    if (reader.ReadByte() != 1) return marks;

                    // The count is capped again on read, so a hand-edited card cannot ask for more
                    // than MaxPins marks. A stream that ends early throws, and the marks read
                    // before that point are returned.
                    var count = Mathf.Min(reader.ReadByte(), MaxPins);
                    for (var i = 0; i < count; i++)
                    {
                        marks.Add(new Mark {
                            Name = reader.ReadString(),
                            Pos = new Vector3(reader.ReadSingle(), 0f, reader.ReadSingle()),
                            Type = (Minimap.PinType)reader.ReadByte(),
                            Checked = reader.ReadBoolean()
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("Could not read the markers on a carried map: " + exception.Message);
            }

            return marks;
        }

        // Half-metre steps are invisible on a minimap that spans thousands of metres, and keep the routes of a
        // whole world small.
        private static string PackRoads(List<List<Vector3>> routes)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)1);

                var count = Mathf.Min(routes.Count, MaxRoutes);
                writer.Write((byte)count);

                for (var r = 0; r < count; r++)
                {
                    var route = routes[r];
                    var points = Mathf.Min(route.Count, MaxRoadPoints);
                    writer.Write((ushort)points);

                    for (var p = 0; p < points; p++)
                    {
                        writer.Write(Quantise(route[p].x));
                        writer.Write(Quantise(route[p].z));
                    }
                }

                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static short Quantise(float world)
        {
            // Positions are stored in half-metre steps in 16 bits, so only -16384 to about 16383.5
            // metres fit; anything beyond is clamped to the edge. Example: x = 1234.3 gives 2469,
            // which reads back as 1234.5.
            return (short)Mathf.Clamp(Mathf.RoundToInt(world * 2f), short.MinValue, short.MaxValue);
        }

        // No roads at all is an ordinary map without routes.
        private static List<List<Vector3>> UnpackRoads(ItemDrop.ItemData item)
        {
            var routes = new List<List<Vector3>>();
            if (item == null || !item.m_customData.TryGetValue(RoadsKey, out var text) || string.IsNullOrEmpty(text))
            {
                return routes;
            }

            try
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(text), false))
                using (var reader = new BinaryReader(stream))
                {
                    if (reader.ReadByte() != 1) return routes;

                    var count = Mathf.Min(reader.ReadByte(), MaxRoutes);
                    for (var r = 0; r < count; r++)
                    {
                        var points = Mathf.Min(reader.ReadUInt16(), MaxRoadPoints);
                        var route = new List<Vector3>(points);
                        for (var p = 0; p < points; p++)
                        {
                            var x = reader.ReadInt16() * 0.5f;
                            var z = reader.ReadInt16() * 0.5f;
                            route.Add(new Vector3(x, 0f, z));
                        }

                        // A route needs two points to draw a line; shorter ones are dropped on
                        // read, but every point is still consumed so the following routes stay
                        // aligned.
                        if (route.Count >= 2) routes.Add(route);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("Could not read the roads on a carried map: " + exception.Message);
            }

            return routes;
        }

        // The first carried map in the bag.
        internal static ItemDrop.ItemData Carried()
        {
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return null;

            foreach (var item in inventory.GetAllItems())
            {
                if (IsMap(item)) return item;
            }

            return null;
        }

        // Puts the item's drawing on the game's own large map, so zoom, pins and panning work as they always do.
        internal static bool Open(ItemDrop.ItemData item)
        {
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            if (map == null || player == null || item == null || !Allowed) return false;

            // Already showing.
            if (_showing) return true;

            if (!item.m_customData.TryGetValue(LandKey, out var land) || !Unpack(land, out var cells, out var grid, out var seed))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("carto_blank"));
                return false;
            }

            // The seed is packed into the land. A card from a world with another seed is refused
            // rather than laid over this terrain.
            if (seed != Seed())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("carto_other_land"));
                return false;
            }

            // Open and Close share these statics, and Close restores state only from them, so they
            // must be set before anything below can fail or return.
            _item = item;
            _map = map;
            _showing = true;
            _fog = Fog(cells, grid);

            var large = map.m_mapImageLarge;
            _material = large != null ? large.material : null;
            if (_material != null)
            {
                _oldFog = _material.GetTexture("_FogTex");
                _material.SetTexture("_FogTex", _fog);
            }

            // The map's own markers do not belong to this card. They are taken off while it shows and come back
            // the moment the map closes.
            Stashed.Clear();
            var pins = PinsOf != null ? PinsOf(map) : null;
            if (pins != null)
            {
                foreach (var pin in pins)
                {
                    // Pins that stay live are kept on the map. Everything else is removed from the
                    // list and held, so Close can add back the same objects rather than copies.
                    if (!StaysLive(map, pin)) Stashed.Add(pin);
                }

                foreach (var pin in Stashed) map.RemovePin(pin);
            }

            // The card's markers are set down with save off; they are written back onto the card when it closes.
            Mine.Clear();
            // The guard stays up while the card's pins are added; otherwise MarkersStayOnTheItem
            // would take them for new pins and re-add them to Mine or remove them.
            _adding = true;
            foreach (var mark in UnpackPins(item))
            {
                var pin = map.AddPin(mark.Pos, mark.Type, mark.Name, false, mark.Checked, 0, default);
                if (pin != null) Mine.Add(pin);
            }
            _adding = false;

            Routes.Clear();
            Routes.AddRange(UnpackRoads(item));

            // With the bag open every click goes past the map, so it is closed first, as the player does with M.
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            // This is recorded before the mode change so PutAway ignores the key press that opened
            // the card.
            _openedFrame = Time.frameCount;

            _opening = true;
            // The large map is switched to even when the world has the map turned off, and the
            // flag is put back immediately so the rest of the game still sees its own setting.
            var wasOff = Game.m_noMap;
            Game.m_noMap = false;
            map.SetMapMode(Minimap.MapMode.Large);
            Game.m_noMap = wasOff;
            _opening = false;

            // Drawn over everything else on the screen once it is the map's.
            Raise(map);

            if (item.m_customData.TryGetValue(DrawnByKey, out var drawn) && !string.IsNullOrEmpty(drawn))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("carto_drawn_by", drawn));
            }

            return true;
        }

        // Pings, shouts and the location pins the game always marks stay on the map while a card shows.
        private static bool StaysLive(Minimap map, Minimap.PinData pin)
        {
            if (pin == null) return false;
            if (pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Shout) return true;

            var places = PlacesOf != null ? PlacesOf(map) : null;
            return places != null && places.ContainsValue(pin);
        }

        internal static void Close()
        {
            if (!_showing) return;

            // _showing is cleared first. SetMapMode and the pin removals below re-enter patches
            // that check it, and with it cleared they run as ordinary map calls.
            _showing = false;
            _closedFrame = Time.frameCount;

            Lower();

            // Only the map the card was shown on gets its markers back.
            var map = _map != null && ReferenceEquals(_map, Minimap.instance) ? _map : null;

            // Save runs before the card's pins are removed, because it keeps only those still in
            // the map's list. Removing them first would wipe every mark from the card.
            Save(map);

            if (map != null)
            {
                // The card's pins leave the map; the map's own pins go back into its list.
                foreach (var pin in Mine)
                {
                    map.RemovePin(pin);
                }

                var pins = PinsOf != null ? PinsOf(map) : null;
                if (pins != null)
                {
                    // The stashed pins are appended directly, so they return with their original
                    // save flags and owners. AddPin is only the fallback when the list cannot be
                    // reached.
                    pins.AddRange(Stashed);
                }
                else
                {
                    foreach (var pin in Stashed)
                    {
                        map.AddPin(pin.m_pos, pin.m_type, pin.m_name, pin.m_save, pin.m_checked, pin.m_ownerID, default);
                    }
                }
            }

            Mine.Clear();
            Stashed.Clear();
            Routes.Clear();

            if (_material != null)
            {
                _material.SetTexture("_FogTex", _oldFog);
                _material = null;
                _oldFog = null;
            }

            if (_fog != null)
            {
                UnityEngine.Object.Destroy(_fog);
                _fog = null;
            }

            _item = null;
            _map = null;
        }

        // Lifts the large map above other windows: above its parent canvas and above Jotunn's custom GUI roots.
        private static void Raise(Minimap map)
        {
            var wanted = map != null ? map.m_largeRoot : null;
            // This does nothing when already raised, so the saved previous sorting values are
            // never overwritten by the raised ones.
            if (wanted == null || _lift != null) return;

            try
            {
                var canvas = wanted.GetComponent<Canvas>();
                // The added flag decides what Lower does. An added canvas is set back to defaults
                // and left on the object rather than destroyed.
                _liftAdded = canvas == null;
                if (_liftAdded)
                {
                    canvas = wanted.AddComponent<Canvas>();
                }
                else
                {
                    _liftWasOver = canvas.overrideSorting;
                    _liftWasOrder = canvas.sortingOrder;
                }

                // A canvas of its own needs its own raycaster, or the map cannot be panned. Left in place.
                if (wanted.GetComponent<GraphicRaycaster>() == null)
                {
                    wanted.AddComponent<GraphicRaycaster>();
                }

                // Rank against the parent's root order and against the canvases above Jotunn's GUI roots.
                var order = 0;
                var parent = wanted.transform.parent != null ? wanted.transform.parent.GetComponentInParent<Canvas>() : null;
                if (parent != null) order = Mathf.Max(order, parent.rootCanvas.sortingOrder);

                foreach (var interfaceRoot in new[] { Jotunn.Managers.GUIManager.CustomGUIFront, Jotunn.Managers.GUIManager.CustomGUIBack })
                {
                    var anchor = interfaceRoot != null ? interfaceRoot.GetComponentInParent<Canvas>() : null;
                    if (anchor != null) order = Mathf.Max(order, Mathf.Max(anchor.sortingOrder, anchor.rootCanvas.sortingOrder));
                }

                canvas.overrideSorting = true;
                // The order goes ten above the highest canvas found, capped below Unity's sorting
                // limit of 32767 with room left for the message canvas at one more.
                canvas.sortingOrder = Mathf.Min(order + 10, 29000);
                _lift = canvas;

                // The messages draw on their own canvas, lifted to one above the map so notices stay readable.
                RaiseHud(canvas.sortingOrder + 1);
            }
            catch (Exception exception)
            {
                // The failure is logged only the first time, and the card still opens at the map's
                // normal depth.
                if (_liftFailed) return;
                _liftFailed = true;
                Plugin.Log.LogWarning("The carried map could not lift itself above other windows, so it opens where " +
                    "the game draws its map. This is only logged once. " + exception.Message);
            }
        }

        // The message rail, raised only while a card is showing and always put back by Lower.
        private static void RaiseHud(int order)
        {
            var wanted = MessageHud.instance != null ? MessageHud.instance.gameObject : null;
            if (wanted == null || _hud != null) return;

            var canvas = wanted.GetComponent<Canvas>();
            _hudAdded = canvas == null;
            if (_hudAdded)
            {
                canvas = wanted.AddComponent<Canvas>();
            }
            else
            {
                _hudWasOver = canvas.overrideSorting;
                _hudWasOrder = canvas.sortingOrder;
            }

            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            _hud = canvas;
        }

        private static void LowerHud()
        {
            var canvas = _hud;
            _hud = null;
            if (canvas == null) return;

            if (_hudAdded)
            {
                canvas.overrideSorting = false;
                canvas.sortingOrder = 0;
                return;
            }

            canvas.overrideSorting = _hudWasOver;
            canvas.sortingOrder = _hudWasOrder;
        }

        private static void Lower()
        {
            LowerHud();

            var canvas = _lift;
            _lift = null;
            if (canvas == null) return;

            if (_liftAdded)
            {
                canvas.overrideSorting = false;
                canvas.sortingOrder = 0;
                return;
            }

            canvas.overrideSorting = _liftWasOver;
            canvas.sortingOrder = _liftWasOrder;
        }

        // Only what is still on the map now: a pin removed in hand takes its mark off the paper.
        private static void Save(Minimap map)
        {
            if (_item == null) return;

            var pins = map != null && PinsOf != null ? PinsOf(map) : null;
            var kept = new List<Minimap.PinData>();

            foreach (var pin in Mine)
            {
                if (pin == null) continue;
                if (pins == null || pins.Contains(pin)) kept.Add(pin);
            }

            if (kept.Count == 0) _item.m_customData.Remove(PinsKey);
            else _item.m_customData[PinsKey] = PackPins(kept);

            if (Routes.Count == 0) _item.m_customData.Remove(RoadsKey);
            else _item.m_customData[RoadsKey] = PackRoads(Routes);
        }

        // Reading at the table adds what its stored copy knows to the reader's map before a card is drawn.
        private static void TakeTheTable(MapTable table)
        {
            if (ViewOf == null || table == null || Minimap.instance == null) return;

            var view = ViewOf(table);
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var stored = zdo != null ? zdo.GetByteArray(ZDOVars.s_data, null) : null;
            if (stored == null) return;

            try
            {
                // The table's stored data is compressed; a bad blob is only logged and the card is
                // drawn from the reader's own map.
                Minimap.instance.AddSharedMapData(Utils.Decompress(stored));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Could not read the cartography table before drawing a map: " + exception.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MapTable), "OnRead", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
        private static bool DrawAtTheTable(MapTable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Without the setting the table is untouched.
            if (item == null || !Allowed || user == null || user != Player.m_localPlayer) return true;

            var inventory = user.GetInventory();
            if (inventory == null) return true;

            // The card already in hand is redrawn in place rather than added to the bag, and says its own thing.
            if (IsMap(item))
            {
                // The table's stored map is merged into the reader's map first, so the card
                // stamped next includes what the table knew.
                TakeTheTable(__instance);
                user.Message(MessageHud.MessageType.Center,
                    Stamp(item) ? Loc.T("carto_redrawn") : Loc.T("carto_blank"));
                __result = true;
                return false;
            }

            // Anything but leather scraps is left to the game.
            if (item.m_dropPrefab == null || item.m_dropPrefab.name != BaseItem || item.m_stack < 1) return true;

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return true;

            // A full bag has no room for the map: say so and do nothing.
            if (!inventory.HaveEmptySlot())
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("carto_bag_full"));
                __result = true;
                return false;
            }

            TakeTheTable(__instance);

            // A fresh map, stamped with what the reader knows now.
            var made = drop.m_itemData.Clone();
            made.m_stack = 1;
            made.m_dropPrefab = prefab;
            made.m_customData = new Dictionary<string, string>();

            // When stamping or adding to the bag fails, the scrap is not spent and the table's own
            // read goes ahead.
            if (!Stamp(made) || !inventory.AddItem(made)) return true;

            // The scrap is removed only after the map is in the bag, so a failed add never costs
            // the leather.
            inventory.RemoveItem(item, 1);
            user.Message(MessageHud.MessageType.Center, Loc.T("carto_made"));
            __result = true;
            return false;
        }

        // The game's own line first, our line after it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MapTable), "GetReadHoverText")]
        private static void SayWhatLeatherDoes(ref string __result)
        {
            if (Allowed && !string.IsNullOrEmpty(__result))
            {
                __result = __result + "\n" + Loc.T("carto_table_hint");
            }
        }

        // Both paths reach it: the inventory through UseItem(item, true), the hotbar through UseItem(item).
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static bool ReadTheCarriedMap(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (!Allowed || __instance == null || __instance != Player.m_localPlayer || !IsMap(item)) return true;

            // The same key that closes the card re-enters this and opens it again in the same frame otherwise.
            if (!fromInventoryGui && Time.frameCount <= _closedFrame + 1) return false;

            // Using the map while looking at the cartography table is left to the table.
            if (!fromInventoryGui)
            {
                var hover = __instance.GetHoverObject();
                if (hover != null && hover.GetComponentInParent<MapTable>() != null) return true;
            }

            Open(item);
            return false;
        }

        // Any other map mode closes the card.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static void CloseWithTheMap(Minimap.MapMode mode)
        {
            if (mode != Minimap.MapMode.Large && _showing) Close();
        }

        // The card closes when the map changes, the setting is off, or the item is no longer carried.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void KeepItInHand(Minimap __instance)
        {
            var timing = Timing.Begin();
            try
            {
                if (!_showing || __instance == null) return;

                // A different minimap instance or any other mode closes directly. The map is
                // switched to small only in the second case below, which in turn reaches
                // CloseWithTheMap.
                if (!ReferenceEquals(_map, __instance) || __instance.m_mode != Minimap.MapMode.Large)
                {
                    Close();
                    return;
                }

                if (!Allowed || _item == null || !StillCarried(_item) || PutAway())
                {
                    __instance.SetMapMode(Minimap.MapMode.Small);
                }
            }
            finally
            {
                Timing.Add(KeepItInHandTiming, timing);
            }
        }

        // Escape, the map key, the inventory key, the pad's B button, or the hotbar key of the map's own slot.
        private static bool PutAway()
        {
            // The frame the card was opened in is the same key still held.
            if (Time.frameCount <= _openedFrame + 1) return false;

            // Keys typed into a text box, the chat or the console are theirs.
            if (Minimap.InTextInput() || (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || Ui.TextBoxUp()) return false;

            if (Keys.ZDown(KeyCode.Escape) || Keys.ButtonDown("Map") || Keys.ButtonDown("Inventory") || Keys.ButtonDown("JoyButtonB")) return true;

            var grid = _item.m_gridPos;
            // Only the first row maps to the hotbar keys 1 to 8, so a map elsewhere in the bag can
            // only be put away by the other keys.
            return grid.y == 0 && grid.x >= 0 && grid.x < 8 && Keys.ButtonDown("Hotbar" + (grid.x + 1));
        }

        // While a card shows, only pings, shouts and location pins are updated.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "UpdateDynamicPins")]
        private static bool NoLivePinsOnPaper(Minimap __instance, float dt)
        {
            if (!_showing) return true;

            // Pins these add must not be taken for the card's own.
            var wasAdding = _adding;
            _adding = true;
            try
            {
                // Each updater is fetched by name and may be null, in which case it is skipped. A
                // throwing one ends this frame's updates, but the original is still suppressed.
                UpdatePings?.Invoke(__instance);
                UpdateShouts?.Invoke(__instance);
                UpdatePlaces?.Invoke(__instance, dt);
            }
            catch (Exception exception)
            {
                // This runs every frame, so the failure is logged once.
                if (_liveFailed) return false;
                _liveFailed = true;
                Plugin.Log.LogWarning("The carried map could not show pings and the places the game always marks. This is only " +
                    "logged once. " + exception.Message);
            }
            finally
            {
                _adding = wasAdding;
            }

            return false;
        }

        // Clicking a pin on a card picks only the card's own pins.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "GetClosestPin")]
        private static bool PickMarkersOnPaper(Vector3 pos, float radius, bool mustBeVisible, ref Minimap.PinData __result)
        {
            if (!_showing) return true;

            Minimap.PinData closest = null;
            var closestDistance = float.MaxValue;

            foreach (var pin in Mine)
            {
                if (pin == null) continue;

                if (mustBeVisible && (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy)) continue;

                var distance = Utils.DistanceXZ(pos, pin.m_pos);
                // The radius check is strict and only pins in Mine are candidates, so the map's
                // stashed pins can never be picked while a card shows.
                if (distance >= radius || distance >= closestDistance) continue;

                closest = pin;
                closestDistance = distance;
            }

            __result = closest;
            return false;
        }

        // A save made while a card shows still holds the map's own pins: the stashed ones are put back into the
        // list for the save and taken out again right after.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "GetMapData")]
        private static void KeepTheBigMapPinsInSaves(Minimap __instance, out bool __state)
        {
            __state = false;
            var pins = _showing && PinsOf != null ? PinsOf(__instance) : null;
            // The state flag records whether pins were added, so the postfix removes only what
            // this prefix added, and only from this instance.
            if (pins != null && Stashed.Count > 0)
            {
                pins.AddRange(Stashed);
                __state = true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "GetMapData")]
        private static void PutThePaperBack(Minimap __instance, bool __state)
        {
            var pins = __state && PinsOf != null ? PinsOf(__instance) : null;
            if (pins != null)
            {
                // This removes by identity. A pin that was in Stashed cannot already be in the
                // live list, since Open took all of them out.
                pins.RemoveAll(pin => Stashed.Contains(pin));
            }
        }

        // The marker that says where you stand is hidden while a card shows, while the game has no map, and
        // while maps are only read at tables.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "UpdatePlayerMarker")]
        private static void HideWhereYouStand(Minimap __instance)
        {
            if (!HideMarker || __instance == null || !HidesMarkerHere(_showing, Game.m_noMap, MapAtTable.Gated)) return;

            // The game turns both on whenever it updates them. Force the end state.
            if (__instance.m_largeMarker != null) __instance.m_largeMarker.gameObject.SetActive(false);
            if (__instance.m_largeShipMarker != null) __instance.m_largeShipMarker.gameObject.SetActive(false);
        }

        // For markers made while a card is showing. Saved ones go onto the card; anything else is removed.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "AddPin")]
        private static void MarkersStayOnTheItem(Minimap __instance, bool save, Minimap.PinData __result)
        {
            if (!_showing || _adding || __result == null || __instance == null) return;

            // Unsaved pins made while a card shows are removed at once; only saved ones can belong
            // to the card.
            if (!save)
            {
                __instance.RemovePin(__result);
                return;
            }

            // A card holds at most MaxPins markers.
            if (Mine.Count >= MaxPins)
            {
                __instance.RemovePin(__result);
                var player = Player.m_localPlayer;
                if (player != null) player.Message(MessageHud.MessageType.Center, Loc.T("carto_pins_full"));
                return;
            }

            // Kept out of the world's saves; they go onto the card when it closes.
            __result.m_save = false;
            Mine.Add(__result);
        }

        private struct Mark
        {
            public string Name;
            public Vector3 Pos;
            public Minimap.PinType Type;
            public bool Checked;
        }
    }
}
