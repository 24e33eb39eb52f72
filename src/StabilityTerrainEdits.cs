// The plug-in's own StabilityTerrainEdits, written from its users: Fix doubled terrain edits.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // a zone's ground edits live in one terrain compiler. when two players dig in a zone the server has
    // not seen a compiler for yet, each can make one, and the zone ends up with two: the ground shows
    // only one of them and the other's edits come and go. this folds the edits of every doubled
    // compiler into the first one and removes the rest. Fix doubled terrain edits
    [HarmonyPatch]
    internal static class StabilityTerrainEdits
    {
        private const string CompilerName = "_TerrainCompiler";

        // no more zones than this are looked at in one tick; the rest wait for the next.
        private const int ZonesPerTick = 16;

        private static readonly HashSet<Vector2s> Flagged = new HashSet<Vector2s>();
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>Zones whose doubled compilers were merged this session.</summary>
        internal static int MergedZones;

        /// <summary>The ground edits one compiler holds, a cell for each vertex of its zone.</summary>
        internal sealed class Ground
        {
            public int Version;
            public int Operations;
            public Vector3 LastPoint;
            public float LastRadius;
            public bool[] Raised;
            public float[] Level;
            public float[] Smooth;
            public bool[] Painted;
            public Color[] Paint;
        }

        internal static bool Applies => StabilityFixes.On(StabilityFixes.TerrainEdits) && StabilityFixes.Server;

        /// <summary>The terrain compiler's prefab hash; 0 while the game has no such prefab.</summary>
        internal static int CompilerHash =>
            ZNetScene.instance != null && ZNetScene.instance.GetPrefab(CompilerName) != null ? CompilerName.GetStableHashCode() : 0;

        /// <summary>A compiler's data as it is kept in its object: the edits, packed and compressed.</summary>
        internal static byte[] Write(Ground ground)
        {
            var package = new ZPackage();
            package.Write(ground.Version);
            package.Write(ground.Operations);
            package.Write(ground.LastPoint);
            package.Write(ground.LastRadius);
            package.Write(ground.Raised.Length);
            for (int i = 0; i < ground.Raised.Length; i++)
            {
                package.Write(ground.Raised[i]);
                if (!ground.Raised[i]) continue;
                package.Write(ground.Level[i]);
                package.Write(ground.Smooth[i]);
            }
            package.Write(ground.Painted.Length);
            for (int i = 0; i < ground.Painted.Length; i++)
            {
                package.Write(ground.Painted[i]);
                if (!ground.Painted[i]) continue;
                package.Write(ground.Paint[i].r);
                package.Write(ground.Paint[i].g);
                package.Write(ground.Paint[i].b);
                package.Write(ground.Paint[i].a);
            }
            return Utils.Compress(package.GetArray());
        }

        /// <summary>A compiler's data read back; null when there is none or it cannot be read.</summary>
        internal static Ground Read(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            try
            {
                var package = new ZPackage(Utils.Decompress(data));
                var ground = new Ground
                {
                    Version = package.ReadInt(), Operations = package.ReadInt(),
                    LastPoint = package.ReadVector3(), LastRadius = package.ReadSingle()
                };
                int cells = package.ReadInt();
                if (cells < 0) return null;
                ground.Raised = new bool[cells];
                ground.Level = new float[cells];
                ground.Smooth = new float[cells];
                for (int i = 0; i < cells; i++)
                {
                    ground.Raised[i] = package.ReadBool();
                    if (!ground.Raised[i]) continue;
                    ground.Level[i] = package.ReadSingle();
                    ground.Smooth[i] = package.ReadSingle();
                }
                cells = package.ReadInt();
                if (cells < 0) return null;
                ground.Painted = new bool[cells];
                ground.Paint = new Color[cells];
                for (int i = 0; i < cells; i++)
                {
                    ground.Painted[i] = package.ReadBool();
                    if (!ground.Painted[i]) continue;
                    ground.Paint[i] = new Color(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
                }
                return ground;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both compilers' edits in one. Where both edited a cell, the newer one wins when newer says the other is the newer;
        /// otherwise the one with more edits wins. taken is how many cells came from other. Null when the two do not cover
        /// the same cells.
        /// </summary>
        internal static Ground Merge(Ground kept, Ground other, bool newer, out int taken)
        {
            taken = 0;
            if (kept == null || other == null || kept.Raised.Length != other.Raised.Length ||
                kept.Painted.Length != other.Painted.Length)
            {
                return null;
            }
            bool otherWins = newer || other.Operations > kept.Operations;
            var merged = new Ground
            {
                Version = Math.Max(kept.Version, other.Version),
                Operations = kept.Operations + other.Operations,
                LastPoint = otherWins ? other.LastPoint : kept.LastPoint,
                LastRadius = otherWins ? other.LastRadius : kept.LastRadius,
                Raised = (bool[])kept.Raised.Clone(),
                Level = (float[])kept.Level.Clone(),
                Smooth = (float[])kept.Smooth.Clone(),
                Painted = (bool[])kept.Painted.Clone(),
                Paint = (Color[])kept.Paint.Clone()
            };
            for (int i = 0; i < other.Raised.Length; i++)
            {
                if (!other.Raised[i] || (kept.Raised[i] && !otherWins)) continue;
                merged.Raised[i] = true;
                merged.Level[i] = other.Level[i];
                merged.Smooth[i] = other.Smooth[i];
                taken++;
            }
            for (int i = 0; i < other.Painted.Length; i++)
            {
                if (!other.Painted[i] || (kept.Painted[i] && !otherWins)) continue;
                merged.Painted[i] = true;
                merged.Paint[i] = other.Paint[i];
                taken++;
            }
            return merged;
        }

        /// <summary>A compiler came into view: its zone is looked at on the next tick.</summary>
        internal static void Saw(ZDO zdo)
        {
            int hash = CompilerHash;
            if (zdo == null || hash == 0 || zdo.GetPrefab() != hash) return;
            Flag(ZoneSystem.GetZone(zdo.GetPosition()));
        }

        /// <summary>Look at a zone's compilers on the next tick.</summary>
        internal static void Flag(Vector2s zone)
        {
            Flagged.Add(zone);
        }

        /// <summary>Merge the doubled compilers of the zones flagged since the last tick.</summary>
        internal static void Tick()
        {
            if (Flagged.Count == 0) return;
            if (!Applies || ZDOMan.instance == null)
            {
                Flagged.Clear();
                return;
            }
            int hash = CompilerHash;
            if (hash == 0)
            {
                Flagged.Clear();
                return;
            }
            var zones = new List<Vector2s>();
            foreach (var zone in Flagged)
            {
                if (zones.Count >= ZonesPerTick) break;
                zones.Add(zone);
            }
            foreach (var zone in zones)
            {
                Flagged.Remove(zone);
                try
                {
                    if (MergeZone(ZDOMan.instance, zone, hash)) MergedZones++;
                }
                catch (Exception ex)
                {
                    StabilityFixes.WarnOnce("terrain_edits", "Fix doubled terrain edits could not merge the ground edits of zone " +
                        zone + ", so they stay as they are: " + ex.Message);
                }
            }
        }

        // the first compiler of the zone keeps everything; the others' edits go into it and they are removed.
        private static bool MergeZone(ZDOMan world, Vector2s zone, int hash)
        {
            ZdoSweep.Near(world, zone, 0, Found);
            var compilers = new List<ZDO>();
            foreach (var zdo in Found)
            {
                if (zdo.GetPrefab() == hash) compilers.Add(zdo);
            }
            Found.Clear();
            if (compilers.Count < 2) return false;
            compilers.Sort((a, b) => a.m_uid.CompareTo(b.m_uid));

            var first = compilers[0];
            var kept = Read(first.GetByteArray(ZDOVars.s_TCData));
            int merged = 0;
            for (int i = 1; i < compilers.Count; i++)
            {
                var other = Read(compilers[i].GetByteArray(ZDOVars.s_TCData));
                if (other != null)
                {
                    if (kept == null)
                    {
                        kept = other;
                    }
                    else
                    {
                        // made by the same game, the later id is the later compiler; from two games, which is newer is not known.
                        bool newer = compilers[i].m_uid.UserID == first.m_uid.UserID;
                        int taken;
                        var both = Merge(kept, other, newer, out taken);
                        // a compiler that covers other cells is not a double of this one, and stays.
                        if (both == null) continue;
                        kept = both;
                    }
                }
                compilers[i].SetOwner(ZDOMan.GetSessionID());
                world.DestroyZDO(compilers[i]);
                merged++;
            }
            if (merged == 0) return false;
            if (kept != null) first.Set(ZDOVars.s_TCData, Write(kept));
            StabilityFixes.TellOnce("terrain_edits_merged", "Fix doubled terrain edits found a zone with " + compilers.Count +
                " terrain compilers and merged their ground edits into one. Further merges are not logged.");
            return true;
        }

        // every compiler the server loads with a world, and every one that comes into view, is looked at once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "Load")]
        private static void SeeLoaded(ZDOMan __instance)
        {
            if (!Applies || __instance == null) return;
            foreach (var zdo in __instance.m_objectsByID.Values) Saw(zdo);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        private static void SeeAwake(TerrainComp __instance)
        {
            if (!Applies || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            Saw(__instance.m_nview.GetZDO());
        }
    }
}
