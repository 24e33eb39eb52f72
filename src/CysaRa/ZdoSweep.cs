using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Finds objects by walking ZDOMan's per-sector lists in bounded steps that stop at a per-frame
    /// deadline, falling back to the vanilla iterative search when the sector lists cannot be read.
    /// </summary>
    internal static class ZdoSweep
    {
        /// <summary>
        /// Either cap ends a step: 4000 objects read, or 65536 sectors visited, whichever comes
        /// first.
        /// </summary>
        private const int ObjectsPerFrame = 4000;
        private const int SectorsPerFrame = 65536;

        /// <summary>What one frame may spend on sweeps, in milliseconds.</summary>
        private const double BudgetMs = 0.5;

        /// <summary>The least time a step is always allowed, in milliseconds.</summary>
        private const double FloorMs = 0.05;

        /// <summary>The deadline shared by every sweep step in the current frame.</summary>
        private static long _frameDeadline;

        /// <summary>
        /// ZDOs in each sector of the square of the given span around the centre sector, keeping only valid ones.
        /// Returns the number of sectors read.
        /// </summary>
        internal static int Near(ZDOMan world, Vector2s centre, int span, List<ZDO> found)
        {
            found.Clear();
            if (world == null) return 0;
            // Zero-distance settings with the last argument null, so each call reads only the one
            // sector asked for.
            SimulationDistance distance = new SimulationDistance(0, 0, false);
            int sectors = 0;
            // The square has (2 * span + 1) squared sectors, e.g. span 1 reads nine.
            for (int x = -span; x <= span; x++)
            for (int y = -span; y <= span; y++)
            {
                // One shared buffer is reused per sector, so this method is not safe to run from
                // two threads at once.
                NearSector.Clear();
                world.FindSectorObjects(new Vector2s(centre.x + x, centre.y + y), distance, NearSector, null);
                for (int h = 0; h < NearSector.Count; h++)
                {
                    ZDO zdo = NearSector[h];
                    if (zdo != null && zdo.IsValid()) found.Add(zdo);
                }
                sectors++;
            }
            NearSector.Clear();
            return sectors;
        }

        /// <param name="index">Carried across calls; starts at 0.</param>
        internal static bool Step(ZDOMan world, string prefab, int hash, List<ZDO> found, ref int index)
        {
            // When the sector field cannot be read, the built-in iterative search takes over and
            // its index semantics replace the sector index.
            List<ZDO>[] sectorLists = Sectors != null ? Sectors(world) : null;
            if (sectorLists == null)
                return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);

            int sectors = 0;
            int objects = 0;
            long deadline = Deadline();
            while (index < sectorLists.Length)
            {
                List<ZDO> region = sectorLists[index];
                if (region != null)
                {
                    int logical = region.Count;
                    for (int i = 0; i < logical; i++) { ZDO zdo = region[i]; if (zdo != null && zdo.GetPrefab() == hash) found.Add(zdo); }
                    objects += logical;
                    // The deadline is checked on every non-empty sector.
                    if (logical > 0 && Past(deadline)) { index = index + 1; return false; }
                }
                index = index + 1;
                sectors++;
                if (objects >= ObjectsPerFrame || sectors >= SectorsPerFrame) return false;
            }
            // After the last sector the built-in search continues from index, which then counts
            // past the sector array.
            return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
        }

        /// <summary>The current frame's step deadline, starting one if this is the first sweep step of the frame.</summary>
        internal static long Deadline()
        {
            long now = Stopwatch.GetTimestamp();
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                _frameDeadline = now + BudgetTicks;
            }
            long floor = now + FloorTicks;
            // A step that starts after the shared deadline still gets at least 0.05 ms, so every
            // sweep makes some progress.
            return _frameDeadline < floor ? floor : _frameDeadline;
        }
        internal static bool Past(long deadline)
        {
            return Stopwatch.GetTimestamp() >= deadline;
        }

        /// <summary>
        /// The same walk with a predicate over each ZDO rather than a prefab hash, for scans that do not
        /// narrow by prefab.
        /// </summary>
        internal static bool StepWhere(ZDOMan world, Func<ZDO, bool> match, List<ZDO> found, ref int index)
        {
            List<ZDO>[] sectorLists = Sectors != null && world != null ? Sectors(world) : null;
            // Setting index to the maximum marks the sweep finished, so a caller loop stops rather
            // than retrying.
            if (sectorLists == null || match == null) { index = int.MaxValue; return true; }
            int objects = 0;
            long deadline = Deadline();
            while (index < sectorLists.Length)
            {
                List<ZDO> region = sectorLists[index];
                index = index + 1;
                if (region != null)
                {
                    int logical = region.Count;
                    for (int i = 0; i < logical; i++) { ZDO zdo = region[i]; if (zdo != null && match(zdo)) found.Add(zdo); }
                    objects += logical;
                    if (logical > 0)
                    {
                        // Returns true only when this stop fell on the final sector, so a finished
                        // sweep is reported in the same call.
                        if (objects >= ObjectsPerFrame || Past(deadline)) return index >= sectorLists.Length;
                    }
                }
            }
            return true;
        }
        internal static bool StepAny(ZDOMan world, string[] prefabs, int[] hashes, List<ZDO> found, ref int index)
        {
            List<ZDO>[] sectorLists = Sectors != null ? Sectors(world) : null;
            if (sectorLists == null)
            {
                for (int p = 0; p < prefabs.Length; p++)
                    for (int idx = 0, attempt = 0; attempt < 100000 && !world.GetAllZDOsWithPrefabIterative(prefabs[p], found, ref idx); attempt++) { }
                index = int.MaxValue;
                return true;
            }

            int length = hashes.Length;
            long deadline = Deadline();
            while (index < sectorLists.Length)
            {
                List<ZDO> region = sectorLists[index];
                index = index + 1;
                if (region != null)
                {
                    int logical = region.Count;
                    for (int i = 0; i < logical; i++)
                    {
                        ZDO zdo = region[i];
                        if (zdo == null) continue;
                        int prefab = zdo.GetPrefab();
                        for (int p = 0; p < length; p++)
                            if (prefab == hashes[p]) { found.Add(zdo); break; }
                    }
                    // Objects outside the sector lists, read via the built-in search, are added only
                    // once the walk has ended.
                    if (logical > 0 && Past(deadline)) return index >= sectorLists.Length && Outside(world, hashes, found);
                }
            }
            return Outside(world, hashes, found);
        }

        private static bool Outside(ZDOMan world, int[] hashes, List<ZDO> found)
        {
            ZNetScene scene = ZNetScene.instance;
            for (int p = 0; p < hashes.Length; p++)
            {
                GameObject prefab = scene != null ? scene.GetPrefab(hashes[p]) : null;
                if (prefab == null) continue;
                // An index past the sector array makes the built-in search read only the outside sectors.
                int outsideIndex = int.MaxValue;
                world.GetAllZDOsWithPrefabIterative(prefab.name, found, ref outsideIndex);
            }
            // The pass drops entries that have since become invalid, including ones collected on
            // earlier frames.
            found.RemoveAll(zdo => zdo == null || !zdo.IsValid());
            return true;
        }

        /// <summary>
        /// One sweep for either of two prefabs, distinguishing them per object by hash, so every
        /// non-empty sector is walked once rather than once per prefab.
        /// </summary>
        internal static bool Step(ZDOMan world, string prefab, int hash, List<ZDO> found,
            string other, int otherHash, List<ZDO> otherFound, ref int index)
        {
            List<ZDO>[] sectorLists = Sectors != null ? Sectors(world) : null;
            if (sectorLists == null)
            {
                // In the fallback, the second prefab is gathered in full only once the first has
                // finished, and its list is cleared first so it is not doubled.
                if (!world.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) return false;
                otherFound.Clear();
                for (int otherIndex = 0; !world.GetAllZDOsWithPrefabIterative(other, otherFound, ref otherIndex);) { }
                return true;
            }

            int objects = 0;
            int sectors = 0;
            long deadline = Deadline();
            while (index < sectorLists.Length)
            {
                List<ZDO> region = sectorLists[index];
                if (region != null)
                {
                    int logical = region.Count;
                    for (int i = 0; i < logical; i++)
                    {
                        ZDO zdo = region[i];
                        if (zdo == null) continue;
                        int prefabHash = zdo.GetPrefab();
                        if (prefabHash == hash) found.Add(zdo);
                        else if (prefabHash == otherHash) otherFound.Add(zdo);
                    }
                    objects += logical;
                    if (logical > 0 && Past(deadline))
                    {
                        index = index + 1;
                        return false;
                    }
                }
                index = index + 1;
                sectors++;
                if (objects >= ObjectsPerFrame || sectors >= SectorsPerFrame) return false;
            }
            // A copy of index is used so the second prefab's pass does not move the position the
            // first prefab's pass uses.
            int ignored = index;
            world.GetAllZDOsWithPrefabIterative(other, otherFound, ref ignored);
            return world.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
        }

        private static readonly long BudgetTicks = (long)(Stopwatch.Frequency * BudgetMs / 1000d);
        private static readonly long FloorTicks = (long)(Stopwatch.Frequency * FloorMs / 1000d);
        private static int _frame = -1;
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = SafeAccess.FieldRef<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static readonly List<ZDO> NearSector = new List<ZDO>();
    }
}
