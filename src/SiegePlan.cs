/*
 * Plain data classes for a siege plan, its timed waves and its individual spawn entries. Nullable
 * fields let an unset value be told apart from one given explicitly; the shown code applies no
 * fallback for them.
 */
using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    // A siege is a timed set of waves, with its own conditions for when it may run.
    internal sealed class SiegePlan
    {
        public string Name = "";
        public bool Enabled = true;

        public bool? Random;
        public bool? NearBaseOnly;
        public bool Day = true;
        public bool Night = true;
        public bool? PauseIfNoPlayer;
        public float? Duration;
        public float? Range;
        public string Faction = "";
        public float? EveryMinutes;
        public float? Chance;
        public Heightmap.Biome? Biomes;
        public List<string> RequiredKeys;
        public List<string> ForbiddenKeys;
        public List<string> AnyKeys;
        public List<string> Seasons;
        public bool SeasonMiddle;
        public bool OncePerDay;
        public float MinDay;
        public float MaxDay;
        public int MinBosses;
        /// <summary>
        /// True if any listed restriction is set. For example, Night = false alone makes it true.
        /// RequiredKeys, ForbiddenKeys, Biomes, Random and NearBaseOnly are not counted here.
        /// </summary>
        public bool HasConditions { get { return Seasons != null || AnyKeys != null || !Day || !Night || MinDay > 0f || MaxDay > 0f || MinBosses > 0 || OncePerDay; } }
        public string StartMessage;
        public string EndMessage;
        public string Music;
        public string Environment;
        public float? Warning;
        public float StopSpawningAt;
        /// <summary>
        /// Spawns and Waves start null, unlike WavePlan.Spawns, which always exists.
        /// </summary>
        public List<SpawnPlan> Spawns;
        public List<WavePlan> Waves;
    }

    /// <summary>
    /// One wave starting at At, with its own spawn entries in a list that is never null.
    /// </summary>
    internal sealed class WavePlan
    {
        public float At;
        public readonly List<SpawnPlan> Spawns = new List<SpawnPlan>();
    }

    // One kind of spawn, as written.
    internal sealed class SpawnPlan
    {
        public bool Warlord;
        public string Prefab = "";
        public int Max = 1;
        public float Interval = 4f;
        public float Chance = 100f;
        /// <summary>
        /// GroupMin and GroupMax both default to 1, as do MinLevel and MaxLevel below.
        /// </summary>
        public int GroupMin = 1;
        public int GroupMax = 1;
        public int MinLevel = 1;
        public int MaxLevel = 1;
        public bool Hunt = true;
        public float Radius = 3f;

        // Per-entry day and night switches.
        public bool Day = true;
        public bool Night = true;

        public string RequiredKey = "";
    }
}
