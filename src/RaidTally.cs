using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Tells the server's log when an event the game rolled never got raiders on the ground, and for which reason.
    ///
    ///     This watches one event while it runs and counts the raiders it ever had. While players are in reach it
    ///     probes the ground around them for what the game would allow a raider to stand on. When the event ends
    ///     with nobody, all of it is written down in plain words.
    ///
    ///     Every condition read here is one the game's own spawner reads, and none is changed.
    /// </summary>
    [HarmonyPatch]
    internal static class RaidTally
    {
        /// <summary>Seconds between looks.</summary>
        internal const float Every = 2f;

        /// <summary>Above this height a player counts as inside a dungeon.</summary>
        internal const float DungeonHeight = 3_000f;

        /// <summary>Places tried for each person standing in reach.</summary>
        internal const int ProbesPerLook = 12;

        /// <summary>
        /// The one raid being watched. It is null between raids, and a new one is only set up once
        /// the previous watch has been ended.
        /// </summary>
        private static Watch _watch;
        /// <summary>
        /// Game time of the next look. Zero lets the first frame after a reset look at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// These buffers are shared by every look. They are cleared before use so each frame does
        /// not allocate new ones.
        /// </summary>
        private static readonly List<ZDO> Near = new();
        /// <summary>
        /// Positions of the people checked in the current look. The list is cleared at the start of
        /// each look, after the warning has passed.
        /// </summary>
        private static readonly List<Vector3> People = new();

        /// <summary>The line written when the last event without raiders ended, empty at the start.</summary>
        internal static string LastLine { get; private set; } = "";

        /// <summary>The raid being watched, or null.</summary>
        internal static Watch Current => _watch;

        /// <summary>For when this run of the game ends, so a later run is not told about the one before it.</summary>
        internal static void Reset()
        {
            _watch = null;
            _next = 0f;
        }

        /// <summary>
        ///     When the network shuts down, whatever was being watched belonged to a world that has just been thrown away.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void Forget() => Reset();

        /// <summary>
        ///     Runs after the game has updated this frame's event, at most once every two seconds.
        /// </summary>
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.FixedUpdate))]
        [HarmonyPostfix]
        private static void Tick(RandEventSystem __instance)
        {
            // Throttles looks to one per Every seconds of game time.
            if (__instance == null || ZNet.instance == null || Time.time < _next)
            {
                return;
            }

            // The next time is set before looking, so a look that throws still waits the full two
            // seconds before the next try.
            _next = Time.time + Every;
            try
            {
                Look(__instance);
            }
            catch (Exception error)
            {
                // A failed look is only noted at debug level. The watch is kept, and the next look
                // runs as normal.
                Plugin.Log.LogDebug($"The raid tally skipped a look: {error.Message}");
            }
        }

        /// <summary>
        ///     Every creature that becomes an event creature near the watched raid goes through here once, and is
        ///     counted as spawned unless it was already there when the watch began.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
        [HarmonyPostfix]
        private static void Spawned(MonsterAI __instance)
        {
            Watch watch = _watch;
            // The 80 m margin beyond the event range is the same one used when the creatures
            // already there were gathered.
            if (watch == null || __instance == null ||
                Utils.DistanceXZ(__instance.transform.position, watch.Pos) > watch.Range + 80f)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a network object the creature cannot be told apart from others. It is
            // counted every time it passes here.
            if (zdo == null)
            {
                watch.Spawned++;
                return;
            }

            // A creature that was already there when the watch began was not brought by this event.
            if (!watch.Before.Contains(zdo.m_uid) && watch.Fresh.Add(zdo.m_uid))
            {
                watch.Spawned++;
            }
        }

        private static void Look(RandEventSystem system)
        {
            RandomEvent now = system.GetCurrentRandomEvent();
            Watch watch = _watch;

            // A raid whose name changed, or whose spot moved by more than 2 m, is treated as a new
            // raid. The old watch is ended first.
            if (watch != null && (now == null || now.m_name != watch.Name ||
                                  Utils.DistanceXZ(now.m_pos, watch.Pos) > 2f))
            {
                // The watch is cleared before End runs, so a throw inside End cannot leave a
                // finished raid being watched.
                _watch = null;
                End(watch);
                watch = null;
            }

            if (now == null)
            {
                return;
            }

            if (watch == null)
            {
                // The event's settings are copied once when the watch begins, so later changes to
                // the event are not seen.
                watch = new Watch
                {
                    Name = now.m_name ?? "",
                    Pos = now.m_pos,
                    Range = now.m_eventRange,
                    Delay = now.m_spawnerDelay,
                    Duration = now.m_duration,
                    Ours = SiegeRoster.IsOurs(now),
                    Settlement = SettlementSiege.IsOurs(now.m_name)
                };
                // A settlement raid started away from any village gets nothing sent to it.
                if (watch.Settlement && ZNet.instance.IsServer())
                {
                    watch.NoVillage = VillageLife.Near(now.m_pos, 60f) == null;
                }
                // The snapshot of creatures already present is taken before the first Count, so
                // none of them is ever counted as this raid's.
                Gather(watch, watch.Before);
                _watch = watch;
            }

            // Kept on every look, so the ending line reports how far into the event it got.
            watch.Time = now.m_time;
            Count(watch);

            // The game places nobody during the warning.
            if (now.m_time < now.m_spawnerDelay)
            {
                return;
            }

            watch.Samples++;
            // Once spawning has been seen switched off during a raid, it stays marked that way for
            // the rest of that raid.
            watch.NoSpawn |= SpawnSystem.m_nospawn;

            Player local = Player.m_localPlayer;
            // With a local player only that player's spot is checked. Without one, every character
            // the network tracks stands in for the players.
            watch.Local = local != null;
            People.Clear();
            if (local != null)
            {
                People.Add(local.transform.position);
            }
            else
            {
                foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
                {
                    if (zdo != null)
                    {
                        People.Add(zdo.GetPosition());
                    }
                }
            }

            bool reached = false;
            bool dungeon = false;
            foreach (Vector3 pos in People)
            {
                float distance = Utils.DistanceXZ(pos, now.m_pos);
                // The nearest distance is kept across all looks, including looks where nobody was
                // in reach.
                watch.Closest = Mathf.Min(watch.Closest, distance);
                if (pos.y > DungeonHeight)
                {
                    // A player this high up is in a dungeon, where raiders do not come.
                    dungeon |= distance < now.m_eventRange;
                }
                else if (distance < now.m_eventRange)
                {
                    reached = true;
                }
            }

            // A look counts as away when nobody outside a dungeon was within the event range.
            // Dungeon is a subset of Away.
            if (!reached)
            {
                watch.Away++;
                // Someone was near, but inside a dungeon.
                if (dungeon)
                {
                    watch.Dungeon++;
                }
                return;
            }

            watch.Reached++;

            // A game with a local player asks the system for its current spawners. Otherwise the
            // event's own list is used.
            List<SpawnSystem.SpawnData> spawners = local != null ? system.GetCurrentSpawners() : now.m_spawn;
            SpawnSystem.SpawnData spawn = FirstOf(spawners);
            if (spawn == null)
            {
                watch.Empty++;
                return;
            }

            // The union of biomes over every usable spawner. It stays zero when none names a
            // biome, and the biome test below is then skipped.
            Heightmap.Biome biomes = 0;
            foreach (SpawnSystem.SpawnData data in spawners)
            {
                if (data != null && data.m_enabled && data.m_prefab != null)
                {
                    biomes |= data.m_biome;
                }
            }

            foreach (Vector3 pos in People)
            {
                // This uses the same test as the reach check above, so only players outside a
                // dungeon and within range get probes.
                if (pos.y <= DungeonHeight && Utils.DistanceXZ(pos, now.m_pos) < now.m_eventRange)
                {
                    Probe(watch, pos, spawn, biomes);
                }
            }
        }

        private static SpawnSystem.SpawnData FirstOf(List<SpawnSystem.SpawnData> list)
        {
            if (list == null)
            {
                return null;
            }
            foreach (SpawnSystem.SpawnData data in list)
            {
                if (data != null && data.m_enabled && data.m_prefab != null)
                {
                    return data;
                }
            }
            return null;
        }

        private static void Probe(Watch watch, Vector3 from, SpawnSystem.SpawnData spawn, Heightmap.Biome biomes)
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }

            // Zero radii fall back to 40 and 80 m. The reasons written later name these same
            // distances.
            float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
            float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;

            for (int i = 0; i < ProbesPerLook; i++)
            {
                // A random direction and a distance between min and max. For example, at 40 to 80
                // m each spot lands on a ring around the player.
                Vector3 spot = from + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward *
                               UnityEngine.Random.Range(min, max);
                spot.y = ServerFar.Ground(spot);
                watch.Probes++;

                // Ground more than half a metre below sea level counts as water.
                if (spot.y < ZoneSystem.instance.m_waterLevel - 0.5f)
                {
                    watch.Water++;
                    continue;
                }
                // A base only rules out a spot when this spawner may not come inside a player
                // base.
                if (!spawn.m_insidePlayerBase && EffectArea.IsPointInsideArea(spot, EffectArea.Type.PlayerBase, 0f) != null)
                {
                    watch.Base++;
                    continue;
                }
                // Each spot is charged to the first test it fails, so Water, Base, Blocked, Biome
                // and Open always add up to Probes.
                if (ZoneSystem.instance.IsBlocked(spot))
                {
                    watch.Blocked++;
                    continue;
                }
                if (WorldGenerator.instance != null && biomes != 0 && (WorldGenerator.instance.GetBiome(spot) & biomes) == 0)
                {
                    watch.Biome++;
                    continue;
                }
                watch.Open++;
            }
        }

        private static void Count(Watch watch)
        {
            Gather(watch, watch.Seen);
        }

        /// <summary>
        ///     The event creatures in the sectors around the raid spot, within reach of it.
        /// </summary>
        private static void Gather(Watch watch, HashSet<ZDOID> into)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }
            Near.Clear();
            // Searches the sectors within two of the raid spot's zone. Creatures further out are
            // never seen.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(watch.Pos), new SimulationDistance(2), Near, null);
            foreach (ZDO zdo in Near)
            {
                if (zdo == null || !zdo.GetBool(ZDOVars.s_eventCreature))
                {
                    continue;
                }
                // The snapshot of creatures already present uses an 80 m margin, and later counts
                // use 40 m. Anything counted later therefore also lies inside the snapshot's
                // reach.
                if (Utils.DistanceXZ(zdo.GetPosition(), watch.Pos) > watch.Range + (ReferenceEquals(into, watch.Before) ? 80f : 40f))
                {
                    continue;
                }
                // Creatures from the snapshot never enter Seen.
                if (ReferenceEquals(into, watch.Before) || !watch.Before.Contains(zdo.m_uid))
                {
                    into.Add(zdo.m_uid);
                }
            }
            Near.Clear();
        }

        /// <summary>
        ///     The better of the two counts of this raid's raiders: those seen spawning and those seen standing near it.
        /// </summary>
        internal static int Raiders(Watch watch)
        {
            // Either path can miss raiders: a creature never passing SetEventCreature, or one that
            // left the sectors. The larger count is taken.
            return Mathf.Max(watch.Spawned, watch.Seen.Count);
        }

        private static void End(Watch watch)
        {
            // Only raids that ended with no raider at all are written down.
            if (watch == null || Raiders(watch) > 0)
            {
                return;
            }

            LastLine = Line(watch);
            Plugin.Log.LogInfo(LastLine);
        }

        internal static string Line(Watch watch)
        {
            return
                $"Raid tally: {watch.Name} at {Mathf.RoundToInt(watch.Pos.x)}, {Mathf.RoundToInt(watch.Pos.z)}" +
                $"{(watch.Settlement ? " (settlement raid)" : "")} " +
                $"ended after {Mathf.RoundToInt(watch.Time)} of {Mathf.RoundToInt(watch.Duration)} seconds with nobody spawned" +
                $"{(watch.Local ? " near you" : "")}. Why: " + Why(watch) + ". " + Facts(watch);
        }

        /// <summary>
        /// The first matching reason wins, so the order of these tests sets which cause is
        /// reported.
        /// </summary>
        internal static string Why(Watch watch)
        {
            string who = watch.Local ? "you" : "no player";
            string range = Mathf.RoundToInt(watch.Range) + " m";

            if (watch.NoSpawn)
            {
                return "creature spawning was switched off with the nospawn command";
            }
            if (watch.Settlement && watch.NoVillage)
            {
                return "it is a settlement raid that was started more than " + Mathf.RoundToInt(60f) +
                       " m from any village, so nothing was sent to it. Stand in a village before starting one by hand";
            }
            if (watch.Samples == 0)
            {
                return "it ended or was stopped during its " + Mathf.RoundToInt(watch.Delay) + " second warning, before any raider was due";
            }
            if (watch.Reached == 0)
            {
                if (watch.Dungeon > 0)
                {
                    return (watch.Local ? "you were" : "the players near it were") + " inside a dungeon or other indoor place, and raiders only come for players outside under the sky";
                }
                string closest = watch.Closest < float.MaxValue ? ", the closest " + (watch.Local ? "you got" : "was") + " " + Mathf.RoundToInt(watch.Closest) + " m" : "";
                return (watch.Local ? "you were" : "every player was") + " too far from the raid spot the whole time: raiders only come within " + range + " of it" + closest;
            }
            // True when every look with a player in reach found no usable spawner.
            if (watch.Empty >= watch.Reached)
            {
                if (watch.Ours && EarlyBiomes.Enabled != null && EarlyBiomes.Enabled.Value)
                {
                    return "Early biomes stay early left out every creature of this siege, since the bosses of their lands still stand";
                }
                return "the raid had no creature to send at that point, its list was empty";
            }
            if (watch.Settlement)
            {
                return "the settlement raid could not put a raider on the ground, see the settlement siege lines above";
            }
            // Fewer than one open spot in ten. For example, 1 open of 12 gives 10 < 12, so the
            // biggest blocker is named.
            if (watch.Probes > 0 && watch.Open * 10 < watch.Probes)
            {
                // On a tie the reason is picked in the order base, water, covered, then biome.
                int worst = Mathf.Max(Mathf.Max(watch.Base, watch.Water), Mathf.Max(watch.Blocked, watch.Biome));
                if (worst == watch.Base)
                {
                    return "the base around " + (watch.Local ? "you" : "the players") + " is too big: raiders never spawn inside a base (workbenches, fires, beds and other build pieces), and the ground 40 to 80 m out was base nearly everywhere";
                }
                if (worst == watch.Water)
                {
                    return "the ground 40 to 80 m around " + (watch.Local ? "you" : "the players") + " was nearly all water, and these raiders only spawn on land";
                }
                if (worst == watch.Blocked)
                {
                    return "buildings, rocks or other solid things covered the ground 40 to 80 m around " + (watch.Local ? "you" : "the players") + ", so no raider had room to spawn";
                }
                return "the land 40 to 80 m around " + (watch.Local ? "you" : "the players") + " is a biome these raiders do not spawn in";
            }
            return watch.Local
                ? "it is not clear: " + watch.Open + " of " + watch.Probes + " test spots 40 to 80 m from " + who + " looked open, but the game placed nobody"
                : "players stood in reach and " + watch.Open + " of " + watch.Probes +
                  " test spots looked open, and raiders are spawned by the game of the player who stands there, so look in that player's log for the same raid";
        }

        internal static string Facts(Watch watch)
        {
            string closest = watch.Closest < float.MaxValue ? Mathf.RoundToInt(watch.Closest) + " m" : "unknown";
            return "Closest player " + closest + " from the raid spot, reach " + Mathf.RoundToInt(watch.Range) + " m, " +
                   watch.Samples + " looks after the warning, " + watch.Away + " with nobody in reach, " + watch.Dungeon + " in a dungeon, " +
                   watch.Empty + " with an empty raid list; test spots " + watch.Probes + ": " + watch.Open + " open, " +
                   watch.Base + " inside a base, " + watch.Water + " under water, " + watch.Blocked + " covered, " +
                   watch.Biome + " wrong biome.";
        }

        /// <summary>
        /// Everything learned about one raid while it ran. Counters only ever grow.
        /// </summary>
        internal sealed class Watch
        {
            public string Name = "";
            public Vector3 Pos;
            public float Range;
            public float Delay;
            public float Duration;
            public float Time;
            public bool Ours;
            public bool Settlement;
            public bool NoVillage;
            public bool NoSpawn;
            // Whether this game has a local player.
            public bool Local;
            // Event creatures seen near the raid spot, those already there when the watch began, and those seen spawning.
            public readonly HashSet<ZDOID> Seen = new();
            public readonly HashSet<ZDOID> Before = new();
            public readonly HashSet<ZDOID> Fresh = new();
            public int Spawned;
            public int Samples;
            public int Away;
            public int Dungeon;
            public int Reached;
            public int Empty;
            public int Probes;
            public int Open;
            public int Base;
            public int Water;
            public int Blocked;
            public int Biome;
            public float Closest = float.MaxValue;
        }
    }
}
