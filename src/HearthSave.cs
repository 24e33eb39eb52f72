/*
 * Narrows the game's per-save copy of object extra data to the objects queued for writing, and
 * times each world save. A prefix and postfix around ZNet.SaveWorld reset the shared counters, run
 * a stopwatch and log how long the save held the game and whether the narrowed copy ran. When the
 * synced setting is on, the prefix on ZDOExtraData.PrepareSave collects ids from the save data's
 * chunk lists and regenerates connection hash data. It then clones only those ids' value tables
 * into the game's save fields and skips the original. Any failure falls back to the game's full
 * copy and warns once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// When the game saves the world, it copies the extra data of every object for the file being written. With
    /// smooth world saves on, only the extra data of the objects the game is about to write is copied.
    ///
    /// The parts used here are read from the running game itself. Whatever goes wrong while doing so is caught, a
    /// warning is logged once, and the game's own copy runs as always.
    /// </summary>
    [HarmonyPatch]
    internal static class HearthSave
    {
        /// <summary>
        /// A null here, from the field not being found, makes CopyOnlyWhatIsSaved leave the copy to
        /// the game.
        /// </summary>
        private static readonly FieldInfo SaveDataField =
            AccessTools.Field(typeof(ZDOMan), "m_saveData");

        /// <summary>
        /// Stays null until assigned, which On reads as off.
        /// </summary>
        internal static Synced<bool> Smooth;

        internal static bool On => Smooth != null && Smooth.Value;

        /// <summary>
        /// Resolved once; null turns the feature off. It is invoked before the tables are read, so
        /// the connection hash table is regenerated before it is copied.
        /// </summary>
        private static readonly MethodInfo Regenerate =
            AccessTools.Method(typeof(ZDOExtraData), "RegenerateConnectionHashData");

        /// <summary>
        /// Time the world-save call holds the game, from its start to its return.
        /// </summary>
        private static readonly Stopwatch Held = new Stopwatch();

        /// <summary>
        /// Filled by CopyOnlyWhatIsSaved and read by SaveHanded; -1 means the game's full copy ran,
        /// so the log says every object was copied.
        /// </summary>
        private static int _lastPicked = -1;
        private static int _lastAll = -1;

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static void SaveStarts()
        {
            // Reset at the start of every save so a narrowed copy from an earlier save is not
            // reported for this one.
            _lastPicked = -1;
            _lastAll = -1;
            Held.Reset();
            Held.Start();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static void SaveHanded(bool sync)
        {
            Held.Stop();
            // For example, 1200 picked out of 50000 logs "changed object(s) out of 50000"; -1 logs
            // the full-copy sentence.
            var how = _lastPicked >= 0
                ? " It copied the extra data of " + _lastPicked + " changed object(s) out of " + _lastAll + "."
                : " It copied the extra data of every object, as the game does.";
            var where = sync
                ? " This save was one the game waits for, like on quit, so the time includes writing the files."
                : " The files are written in the background after that.";
            Plugin.Detail(
                "World save held the game still for " + Held.Elapsed.TotalMilliseconds.ToString("0.0") + " ms." + how + where);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
        private static bool CopyOnlyWhatIsSaved()
        {
            // Returning true lets the game's PrepareSave run unchanged; false skips it once every
            // save table has been written here.
            if (!On || Regenerate == null || SaveDataField == null) return true;
            try
            {
                var ids = SavedIds();
                if (ids == null) return true; // nothing to go by; the game does its own copy

                Regenerate.Invoke(null, null);

                // Each table keeps only entries for the queued ids, and objects with no values of
                // that type get no entry. Values are cloned so the saved copy is separate from the
                // live table.
                var floats = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, float>>>("s_floats"), ids);
                var vectors = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>>("s_vec3"), ids);
                var quats = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>>("s_quats"), ids);
                var ints = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, int>>>("s_ints"), ids);
                var longs = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, long>>>("s_longs"), ids);
                var strings = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, string>>>("s_strings"), ids);
                var byteArrays = Pick(Read<Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>>("s_byteArrays"), ids);
                // Connections are copied in full, not filtered by id.
                var connections = new Dictionary<ZDOID, ZDOConnectionHashData>(
                    Read<Dictionary<ZDOID, ZDOConnectionHashData>>("s_connectionsHashData"));

                // A missing field throws into the catch below, which hands the save back to the
                // game.
                Write("s_saveFloats", floats);
                Write("s_saveVec3s", vectors);
                Write("s_saveQuats", quats);
                Write("s_saveInts", ints);
                Write("s_saveLongs", longs);
                Write("s_saveStrings", strings);
                Write("s_saveByteArrays", byteArrays);
                Write("s_saveConnections", connections);

                // ids.Count is the number of objects queued; NrOfObjects is the total the manager
                // holds.
                _lastPicked = ids.Count;
                _lastAll = ZDOMan.instance.NrOfObjects();
                return false;
            }
            catch (Exception ex)
            {
                _lastPicked = -1;
                // _warned is never reset, so the warning appears at most once per run.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Smooth world saves could not copy only the changed objects, so this save copies"
                        + " everything the way the game does. " + ex.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// The objects due to be written: the ids the game groups by chunk in m_saveData.
        /// </summary>
        private static HashSet<ZDOID> SavedIds()
        {
            var man = ZDOMan.instance;
            // A null from any step here makes the caller fall back to the game's own copy.
            if (man == null) return null;
            var data = SaveDataField.GetValue(man);
            if (data == null) return null;
            // Looked up from the runtime type of the save data and cached; if not found it stays
            // null and is looked up again on the next save.
            if (_chunksField == null) _chunksField = AccessTools.Field(data.GetType(), "m_objectsByChunk");
            // Any value that is not this exact tuple list type yields null.
            if (!(_chunksField?.GetValue(data) is List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks))
            {
                return null;
            }
            // A set, so an object listed in more than one chunk counts once.
            var ids = new HashSet<ZDOID>();
            foreach (var chunk in chunks)
            {
                if (chunk?.Item2 == null) continue;
                foreach (var zdo in chunk.Item2)
                {
                    if (zdo != null) ids.Add(zdo.m_uid);
                }
            }
            return ids;
        }

        private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Pick<T>(
            Dictionary<ZDOID, BinarySearchDictionary<int, T>> all, HashSet<ZDOID> ids)
        {
            // Throws rather than returning null so the failure reaches the catch in
            // CopyOnlyWhatIsSaved.
            if (all == null) throw new InvalidOperationException("the game's extra data table was not found");
            var taken = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();
            foreach (var id in ids)
            {
                if (all.TryGetValue(id, out var values)) taken[id] = (BinarySearchDictionary<int, T>)values.Clone();
            }
            return taken;
        }

        private static FieldInfo _chunksField;
        private static bool _warned;

        private static T Read<T>(string name) where T : class
        {
            // Looked up by name on every call; a missing field or a value of another type throws.
            var field = AccessTools.Field(typeof(ZDOExtraData), name);
            if (!(field != null && field.GetValue(null) is T table))
                throw new InvalidOperationException("the game's " + name + " was not found");
            return table;
        }

        private static void Write(string name, object value)
        {
            var field = AccessTools.Field(typeof(ZDOExtraData), name);
            if (field == null) throw new InvalidOperationException("the game's " + name + " was not found");
            // The fields are static, so the target is null.
            field.SetValue(null, value);
        }
    }
}
