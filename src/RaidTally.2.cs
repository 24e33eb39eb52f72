using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // How many raiders a random raid really spawned, and when it spawned none, why. Raiders are
    // counted as MonsterAI.SetEventCreature marks them and by searching the raid spot's zone for
    // marked creatures. When the count ends at nothing, the raid's own rules are read back: how
    // close the players came, whether they stood in a dungeon, whether the raid had creatures to
    // send, and what ground lay around them.
    [HarmonyPatch]
    internal static class RaidTally
    {
        // How often the running raid is looked at, in seconds.
        internal const float Every = 2f;

        // Dungeons and other indoor places lie above this height.
        internal const float DungeonHeight = 3000f;

        // Spots tested around each player in reach, between the spawn radius's limits.
        internal const int ProbesPerLook = 12;

        // What is watched right now, and the last line reported. Null and "" is the start and
        // right after a restart: nothing is watched yet and there is nothing to report.
        private static Watch _watch;
        private static float _next;
        internal static Watch Current => _watch;
        internal static string LastLine { get; private set; } = "";

        internal sealed class Watch
        {
            public string Name = "";
            public Vector3 Pos;
            public float Range, Delay, Duration, Time;
            public bool Ours, Settlement, NoVillage, NoSpawn, Local;

            // Marked creatures near the raid spot: those present before the watch started,
            // those seen during it, and those reported through SetEventCreature.
            public readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            public readonly HashSet<ZDOID> Before = new HashSet<ZDOID>();
            public readonly HashSet<ZDOID> Fresh = new HashSet<ZDOID>();
            public int Spawned, Samples, Away, Dungeon, Reached, Empty, Probes, Open, Base, Water, Blocked, Biome;
            public float Closest = float.MaxValue;
        }

        // The tally starts over when the server is left.
        internal static void Reset() { _watch = null; _next = 0f; }
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Forget() { Reset(); }

        [HarmonyPostfix, HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
        private static void Tick(RandEventSystem __instance)
        {
            // Checks run at most once every Every seconds on the game's clock, not on each fixed
            // step; the next due time is set before Look so a throwing look still waits its turn.
            if (__instance == null || ZNet.instance == null || Time.time < _next) return;
            _next = Time.time + Every;
            try { Look(__instance); }
            catch (System.Exception e) { Plugin.Log.LogDebug("The raid tally skipped a look: " + e.Message); }
        }

        // Every creature the game marks for a raid goes through here; one within 80 m beyond
        // the raid's reach that was not there before is counted once.
        [HarmonyPostfix, HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
        private static void Spawned(MonsterAI __instance)
        {
            Watch w = _watch;
            if (w == null || __instance == null || Utils.DistanceXZ(__instance.transform.position, w.Pos) > w.Range + 80f) return;
            ZNetView zv = __instance.GetComponent<ZNetView>();
            ZDO z = zv != null && zv.IsValid() ? zv.GetZDO() : null;
            // A creature without a valid network object cannot be told apart, so it is counted
            // every time it is reported.
            if (z == null) { w.Spawned++; return; }
            // Creatures already near before the watch started are never counted, and Fresh makes a
            // repeat report of one creature count only once.
            if (w.Before.Contains(z.m_uid) || !w.Fresh.Add(z.m_uid)) return;
            w.Spawned++;
        }

        private static readonly List<ZDO> Near = new List<ZDO>();
        private static readonly List<Vector3> People = new List<Vector3>();

        private static void Look(RandEventSystem system)
        {
            RandomEvent r = system.GetCurrentRandomEvent();
            Watch w = _watch;
            // A different event name, or a spot moved more than 2 m, is taken as a new raid: the
            // old watch is closed and reported before a new one starts.
            if (w != null && (r == null || r.m_name != w.Name || Utils.DistanceXZ(r.m_pos, w.Pos) > 2f))
            {
                _watch = null;
                End(w);
                w = null;
            }
            if (r == null) return;
            if (w == null)
            {
                w = new Watch
                {
                    Name = r.m_name ?? "", Pos = r.m_pos, Range = r.m_eventRange,
                    Delay = r.m_spawnerDelay, Duration = r.m_duration,
                    Ours = SiegeRoster.IsOurs(r),
                    Settlement = SettlementSiege.IsOurs(r.m_name)
                };
                // The village check runs only where the server's data is held; elsewhere NoVillage
                // stays false.
                if (w.Settlement && ZNet.instance.IsServer()) w.NoVillage = VillageLife.Near(r.m_pos, 60f) == null;
                // Marked creatures already near the spot are noted first, so leftovers from an
                // earlier raid are never counted as this raid's raiders.
                Gather(w, w.Before);
                _watch = w;
            }
            w.Time = r.m_time;
            Count(w);
            // During the warning delay nobody is due, so only the creature count runs; Samples
            // counts looks after the warning.
            if (r.m_time < r.m_spawnerDelay) return;
            w.Samples++;
            // Once nospawn is seen during the raid it stays set for the rest of the watch.
            w.NoSpawn |= SpawnSystem.m_nospawn;
            Player player = Player.m_localPlayer;
            w.Local = player != null;
            People.Clear();
            if (player != null) People.Add(player.transform.position);
            else
            {
                // A dedicated server has no local player, so every player's position is taken.
                foreach (ZDO z in ZNet.instance.GetAllCharacterZDOS()) if (z != null) People.Add(z.GetPosition());
            }
            bool close = false, roofed = false;
            foreach (Vector3 p in People)
            {
                float d = Utils.DistanceXZ(p, r.m_pos);
                w.Closest = Mathf.Min(w.Closest, d);
                // A player above DungeonHeight never counts as close, even inside the reach; it
                // only marks the look as roofed.
                if (p.y > DungeonHeight) roofed |= d < r.m_eventRange;
                else if (d < r.m_eventRange) close = true;
            }
            if (!close)
            {
                w.Away++;
                // A player standing in a dungeon inside the reach is counted apart.
                if (roofed) w.Dungeon++;
                return;
            }
            w.Reached++;
            // With a local player the spawners the system reports now are read; a dedicated server
            // falls back to the raid's own list.
            List<SpawnSystem.SpawnData> list = player != null ? system.GetCurrentSpawners() : r.m_spawn;
            SpawnSystem.SpawnData spawn = FirstOf(list);
            if (spawn == null)
            {
                w.Empty++;
                return;
            }
            // The biomes of every creature the raid can send.
            Heightmap.Biome biomes = 0;
            // Biomes are OR-ed into one mask, so a spot passes the biome test if any usable
            // creature could live there.
            foreach (SpawnSystem.SpawnData d in list) if (d != null && d.m_enabled && d.m_prefab != null) biomes |= d.m_biome;
            foreach (Vector3 p in People)
                if (p.y <= DungeonHeight && Utils.DistanceXZ(p, r.m_pos) < r.m_eventRange) Probe(w, p, spawn, biomes);
        }

        private static SpawnSystem.SpawnData FirstOf(List<SpawnSystem.SpawnData> list)
        {
            if (list == null) return null;
            foreach (SpawnSystem.SpawnData d in list)
                if (d != null && d.m_enabled && d.m_prefab != null) return d;
            return null;
        }

        // Random spots around a player, within the spawn radius, sorted by what would keep a
        // raider from standing there: water, a player base, something blocking, the wrong
        // biome, or nothing at all.
        private static void Probe(Watch w, Vector3 from, SpawnSystem.SpawnData spawn, Heightmap.Biome biomes)
        {
            if (ZoneSystem.instance == null) return;
            // A radius of zero or less falls back to 40 m near and 80 m far, the span the reasons
            // in Why describe.
            float near = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
            float far = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
            for (int i = 0; i < ProbesPerLook; i++)
            {
                // A random bearing and distance between near and far; with 40 and 80 a spot lands
                // in a ring 40 to 80 m out.
                Vector3 p = from + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(near, far);
                p.y = ServerFar.Ground(p);
                w.Probes++;
                // Tests run in order and each spot goes to the first that fails, so a spot both
                // under water and in a base counts as water.
                if (p.y < ZoneSystem.instance.m_waterLevel - 0.5f) w.Water++;
                else if (!spawn.m_insidePlayerBase && EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 0f) != null) w.Base++;
                else if (ZoneSystem.instance.IsBlocked(p)) w.Blocked++;
                else if (WorldGenerator.instance != null && biomes != 0 && (WorldGenerator.instance.GetBiome(p) & biomes) == 0) w.Biome++;
                else w.Open++;
            }
        }

        private static void Count(Watch w) => Gather(w, w.Seen);

        private static void Gather(Watch w, HashSet<ZDOID> into)
        {
            if (ZDOMan.instance == null) return;
            Near.Clear();
            // Only the raid spot's zone and the sectors 2 around it are searched, so creatures
            // further off are never found here.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(w.Pos), new SimulationDistance(2, 0), Near, null);
            foreach (ZDO z in Near)
            {
                if (z == null || !z.GetBool(ZDOVars.s_eventCreature)) continue;
                // Before is gathered out to 80 m past the reach and Seen only to 40 m, so anything
                // found in Seen's band was already weighed for Before.
                if (Utils.DistanceXZ(z.GetPosition(), w.Pos) > w.Range + (into == w.Before ? 80f : 40f)) continue;
                // Marked creatures that were there before the watch started are not raiders of this raid.
                if (into != w.Before && w.Before.Contains(z.m_uid)) continue;
                into.Add(z.m_uid);
            }
            Near.Clear();
        }

        // The larger of the reported raiders and the marked creatures seen.
        internal static int Raiders(Watch w) => Mathf.Max(w.Spawned, w.Seen.Count);

        private static void End(Watch w)
        {
            // A raid that placed at least one raider is never reported; LastLine keeps the
            // previous report.
            if (w == null || Raiders(w) > 0) return;
            LastLine = Line(w);
            Plugin.Log.LogInfo(LastLine);
        }

        // Why the watched raid placed nobody, from what its looks saw.
        internal static string Why(Watch w)
        {
            string who = w.Local ? "you" : "no player";
            string reach = Mathf.RoundToInt(w.Range) + " m";
            // Reasons are tried from the most certain to the least; the first that matches is the
            // answer.
            if (w.NoSpawn) return "creature spawning was switched off with the nospawn command";
            if (w.Settlement && w.NoVillage)
                return "it is a settlement raid that was started more than " + Mathf.RoundToInt(60f) +
                    " m from any village, so nothing was sent to it. Stand in a village before starting one by hand";
            if (w.Samples == 0) return "it ended or was stopped during its " + Mathf.RoundToInt(w.Delay) + " second warning, before any raider was due";
            if (w.Reached == 0)
            {
                if (w.Dungeon > 0) return (w.Local ? "you were" : "the players near it were") +
                    " inside a dungeon or other indoor place, and raiders only come for players outside under the sky";
                return (w.Local ? "you were" : "every player was") + " too far from the raid spot the whole time: raiders only come within " + reach + " of it" +
                    (w.Closest < float.MaxValue ? ", the closest " + (w.Local ? "you got" : "was") + " " + Mathf.RoundToInt(w.Closest) + " m" : "");
            }
            // Empty can never exceed Reached, so this holds only when every reached look had an
            // empty list.
            if (w.Empty >= w.Reached)
            {
                if (w.Ours && EarlyBiomes.Enabled != null && EarlyBiomes.Enabled.Value)
                    return "Early biomes stay early left out every creature of this siege, since the bosses of their lands still stand";
                return "the raid had no creature to send at that point, its list was empty";
            }
            if (w.Settlement) return "the settlement raid could not put a raider on the ground, see the settlement siege lines above";
            // Ground is called the cause only when under one spot in ten was open, for example 11
            // open of 120 passes while 12 does not.
            if (w.Probes > 0 && w.Open * 10 < w.Probes)
            {
                // On a tie the earlier check wins: base before water before blocked before biome.
                int worst = Mathf.Max(Mathf.Max(w.Base, w.Water), Mathf.Max(w.Blocked, w.Biome));
                if (worst == w.Base) return "the base around " + (w.Local ? "you" : "the players") +
                    " is too big: raiders never spawn inside a base (workbenches, fires, beds and other build pieces), and the ground 40 to 80 m out was base nearly everywhere";
                if (worst == w.Water) return "the ground 40 to 80 m around " + (w.Local ? "you" : "the players") + " was nearly all water, and these raiders only spawn on land";
                if (worst == w.Blocked) return "buildings, rocks or other solid things covered the ground 40 to 80 m around " + (w.Local ? "you" : "the players") + ", so no raider had room to spawn";
                return "the land 40 to 80 m around " + (w.Local ? "you" : "the players") + " is a biome these raiders do not spawn in";
            }
            // On a dedicated server no spawning is seen from here, so the spawning player's own
            // log is pointed to.
            if (!w.Local) return "players stood in reach and " + w.Open + " of " + w.Probes + " test spots looked open, and raiders are spawned by the game of the player who stands there, so look in that player's log for the same raid";
            return "it is not clear: " + w.Open + " of " + w.Probes + " test spots 40 to 80 m from " + who + " looked open, but the game placed nobody";
        }

        internal static string Line(Watch w)
        {
            return "Raid tally: " + w.Name + " at " + Mathf.RoundToInt(w.Pos.x) + ", " + Mathf.RoundToInt(w.Pos.z) +
                (w.Settlement ? " (settlement raid)" : "") + " ended after " + Mathf.RoundToInt(w.Time) + " of " +
                Mathf.RoundToInt(w.Duration) + " seconds with nobody spawned" + (w.Local ? " near you" : "") + ". Why: " + Why(w) + ". " + Facts(w);
        }

        internal static string Facts(Watch w)
        {
            string closest = w.Closest < float.MaxValue ? Mathf.RoundToInt(w.Closest) + " m" : "unknown";
            return "Closest player " + closest + " from the raid spot, reach " + Mathf.RoundToInt(w.Range) + " m, " +
                w.Samples + " looks after the warning, " + w.Away + " with nobody in reach, " + w.Dungeon + " in a dungeon, " +
                w.Empty + " with an empty raid list; test spots " + w.Probes + ": " + w.Open + " open, " + w.Base + " inside a base, " +
                w.Water + " under water, " + w.Blocked + " covered, " + w.Biome + " wrong biome.";
        }
    }
}
