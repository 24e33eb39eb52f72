using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    // Markers on the shared map table. When you do not take over other folk's markers,
    // the shared map is read as explored ground only, and the other folk's markers you
    // already hold are kept on the table when you write to it.
    [HarmonyPatch]
    internal static class MapTablePins
    {
        /// <summary>
        /// The mode is written into the first four bytes of the shared data, little-endian, as the
        /// game reads it.
        /// </summary>
        private const int ExploredOnly = 1;        // Minimap.MapSharing.ExploredOnly
        /// <summary>
        /// From this version on every pin carries an author string after its checked flag.
        /// </summary>
        private const int PinsWithAuthor = 3;

        internal static bool TakeOthers
        {
            get
            {
                // A setting that is not bound yet counts as on, so the game's own behaviour holds
                // until both are read.
                return (Plugin.CopyMapTableMarkers == null || Plugin.CopyMapTableMarkers.Value)
                    && (Plugin.TakeOthersMapTableMarkers == null || Plugin.TakeOthersMapTableMarkers.Value);
            }
        }

        // When you keep your own markers, the shared map is handed on as explored ground
        // only, so the pins on it are left behind.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
        private static void LandOnly(ref byte[] dataArray)
        {
            // Fewer than eight bytes cannot hold the mode and the discoveries' length, so such
            // data is passed on untouched.
            if (TakeOthers || dataArray == null || dataArray.Length < 8)
            {
                return;
            }

            // The caller may still hold the array, so the mode is changed on a copy and the
            // parameter is pointed at it.
            var copy = (byte[])dataArray.Clone();        // never write into the array Midgard was handed
            var land = BitConverter.GetBytes(ExploredOnly);
            // BitConverter follows the machine's byte order, while the data is little-endian like
            // BinaryReader, so the bytes are turned round on big-endian machines.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(land);
            }

            Buffer.BlockCopy(land, 0, copy, 0, 4);         // the first int is what was shared
            dataArray = copy;
        }

        // Midgard builds the message it will put on the table, pins and all. When you keep
        // your own markers, the others that have been left on it travel on as well, and stay
        // on the table for everyone else.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
        private static void KeepOthersOnTheTable(byte[] oldMapData, ref byte[] __result)
        {
            if (TakeOthers || oldMapData == null || __result == null || Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                // oldMapData is what the table held before, so its pins include markers left there
                // by other players.
                var mine = ReadPins(oldMapData, out _, out _);
                if (mine == null || mine.Count == 0)
                {
                    return;
                }

                var theirs = ReadPins(__result, out var theirStart, out var theirVersion);
                if (theirs == null || theirVersion < PinsWithAuthor)
                {
                    // Without the author field the kept pins could not be written in the same
                    // layout as the table's own.
                    return;                                // a table from before this was kept cannot be copied onto
                }

                var keep = Player.m_localPlayer.GetPlayerID();
                var others = new List<Pin>();
                foreach (var pin in mine)
                {
                    // Pins with no owner or the local player's own are left out, and so is a pin
                    // within a metre of one already kept, so writing to the table twice adds no
                    // copies.
                    if (pin.Owner == 0L || pin.Owner == keep || Near(theirs, pin.Pos) || Near(others, pin.Pos))
                    {
                        continue;
                    }
                    others.Add(pin);
                }

                if (others.Count == 0)
                {
                    return;
                }

                using (var bytes = new MemoryStream())
                using (var writer = new BinaryWriter(bytes))
                {
                    // Everything before the pin count, the version and discoveries, is copied byte
                    // for byte, so only the pin list changes.
                    writer.Write(__result, 0, theirStart);
                    // The count must be written before the pins and match what follows, or the
                    // reader falls out of step.
                    writer.Write(theirs.Count + others.Count);
                    foreach (var pin in theirs)
                    {
                        Write(writer, pin);
                    }

                    foreach (var pin in others)
                    {
                        Write(writer, pin);
                    }

                    writer.Flush();
                    __result = bytes.ToArray();
                }
            }
            catch (Exception ex)
            {
                // On any failure __result keeps the game's own message, so the table is still
                // written without the kept pins.
                Debug.LogWarning("[CysaRa] Could not keep other markers on the map table: " + ex.Message);
            }
        }

        // Two pins closer than a metre are taken as the same one.
        private static bool Near(List<Pin> pins, Vector3 pos)
        {
            foreach (var pin in pins)
            {
                if (Vector3.Distance(pin.Pos, pos) < 1f)
                {
                    return true;
                }
            }

            return false;
        }

        // The pins are all that comes after the discoveries, and the discoveries have a
        // length at their front, so they can be skipped without reading any of it.
        private static List<Pin> ReadPins(byte[] data, out int pinStart, out int version)
        {
            pinStart = 0;
            version = 0;
            using (var bytes = new MemoryStream(data, writable: false))
            using (var reader = new BinaryReader(bytes))
            {
                version = reader.ReadInt32();
                var discovered = reader.ReadInt32();
                // The discoveries must fit with four bytes left for the pin count; a negative or
                // oversized length returns null rather than seeking outside the data.
                if (version < 2 || discovered < 0 || bytes.Position + discovered + 4 > bytes.Length)
                {
                    return null;
                }

                bytes.Position += discovered;
                // The pins start here; the caller copies this many bytes from the front unchanged.
                pinStart = (int)bytes.Position;
                var count = reader.ReadInt32();
                if (count < 0)
                {
                    return null;
                }

                var pins = new List<Pin>();
                for (var i = 0; i < count; i++)
                {
                    var pin = new Pin();
                    pin.Owner = reader.ReadInt64();
                    pin.Name = reader.ReadString();
                    pin.Pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    pin.Type = reader.ReadInt32();
                    pin.Checked = reader.ReadBoolean();
                    // Pins from before the author version are given an empty author, so Write
                    // always adds one.
                    pin.Author = version >= PinsWithAuthor ? reader.ReadString() : "";
                    pins.Add(pin);
                }

                return pins;
            }
        }

        private static void Write(BinaryWriter writer, Pin pin)
        {
            // The field order must match ReadPins exactly, author last.
            writer.Write(pin.Owner);
            writer.Write(pin.Name ?? "");
            writer.Write(pin.Pos.x);
            writer.Write(pin.Pos.y);
            writer.Write(pin.Pos.z);
            writer.Write(pin.Type);
            writer.Write(pin.Checked);
            writer.Write(pin.Author ?? "");
        }

        private sealed class Pin
        {
            public long Owner;
            public string Name;
            public Vector3 Pos;
            public int Type;
            public bool Checked;
            public string Author;
        }
    }
}
