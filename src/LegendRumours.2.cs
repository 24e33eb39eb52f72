using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using static Heightmap;

namespace CysaRa.Content
{
    /// <summary>
    /// Legendary drops tell their tales, each one a place instead of a pile. Each legend is given
    /// one home per world, drawn from that world's seed: near a place the game built for the kind
    /// it drops from, or else on open ground of its land. Hugin tells a character where a legend
    /// sleeps once they have lingered in that land, and the place can be circled on the map.
    /// Only the host of a world decides; everybody else takes what it sends.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendRumours
    {
        internal static Synced<bool> Enabled;

        /// <summary>Mark the found place on the map, or leave Hugin's word alone.</summary>
        internal static Synced<bool> OnMap;

        /// <summary>How far from a home a place still counts as being there.</summary>
        internal const float SearchReach = 700f;

        /// <summary>
        /// Favour is how many times likelier a drop is inside its home. The distances below are
        /// unscaled metres from the world's middle.
        /// </summary>
        private const float Favour = 4f;
        private const float MinFromMiddle = 1200f;
        private const float MaxFromMiddle = 9200f;
        private const float RimFromMiddle = 9800f;
        private const int Tries = 900;

        /// <summary>Seconds a character stands in a land before Hugin speaks of it.</summary>
        private const float Settle = 12f;

        /// <summary>Seconds of quiet after a tale is told.</summary>
        private const float Between = 90f;

        /// <summary>Seconds between looks.</summary>
        private const float Every = 2f;

        private static Dictionary<string, Heightmap.Biome> _spawnLands;
        private static Dictionary<string, int> _spawnStars;

        internal const int HardestTier = 7;

        private static Heightmap.Biome _standingIn;
        private static float _standingSince;
        private static float _next;
        private static float _quiet;
        private static bool _warned;
        private static Dictionary<string, Heightmap.Biome> _stones;

        internal static bool On => Enabled != null && Enabled.Value && SupporterLegendaries.Loot;

        /// <summary>
        /// Only the host of a world decides where its legends sleep, or two players who saw
        /// them first could lose to one who has not looked yet.
        /// </summary>
        private static bool Deciding => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>Rumours are on and their places are marked on the map.</summary>
        internal static bool Mapped => On && OnMap != null && OnMap.Value;

        /// <summary>
        /// What a named legend chases is chosen for a world once, so this is forgotten whenever
        /// a world is left.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
        internal static void Reset()
        {
            // This runs before ZNet shuts down, so the next world starts with no homes, tales,
            // pins or circles. Spawn tables are read again, since they come from the zone system.
            Homes.Clear();
            Told.Clear();
            Pinned.Clear();
            Areas.Clear();
            _standingIn = Heightmap.Biome.None;
            _standingSince = 0;
            _next = 0;
            _quiet = 0;
            _spawnLands = null;
            _spawnStars = null;
        }

        /// <summary>
        /// Was this legend's home worked out on this world? A caller that only wants to tell one
        /// of its drops asks first instead of rolling places nobody sent it for. False NEVER
        /// means homeless; that is <see cref="Homeless"/>.
        /// </summary>
        internal static bool Decided(Legend legend)
        {
            return legend != null && !string.IsNullOrEmpty(legend.Id) && Homes.ContainsKey(legend.Id);
        }

        /// <summary>
        /// A home arrived somewhere else, already agreed with the host of this world and held
        /// until this one is left. The same seed would give every player the same answer; this
        /// is what stops every player rolling it themselves, differently, if ever they differ.
        /// An empty id is ignored.
        /// </summary>
        internal static void Take(string id, LegendHome home)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // A later arrival replaces an earlier one. A null home is kept and means homeless.
                Homes[id] = home;
            }
        }

        internal static void Forget()
        {
            Homes.Clear();
        }

        /// <summary>
        /// Where this legend is to be found in the current world, or null when it has none or
        /// that cannot be known yet: none of its drops names a land, or no ground of that land
        /// was found. Worked out once a world, from that world's own seed, so splitting and
        /// assembling drops all agree; forgotten when the world is left. Needs the world
        /// generator and the zone system, so call it later than a tooltip would.
        /// </summary>
        internal static LegendHome Home(Legend legend)
        {
            if (legend == null || string.IsNullOrEmpty(legend.Id))
            {
                return null;
            }

            if (Homes.TryGetValue(legend.Id, out LegendHome home))
            {
                return home;
            }

            WorldGenerator world = WorldGenerator.instance;
            // While the game still has no location instances, the home is left unworked and
            // unremembered, so a later call can still find the real places. With no ZNet at all,
            // that check is skipped.
            if (world == null || !Deciding || (ZNet.instance != null && (ZoneSystem.instance == null
                || ZoneSystem.instance.m_locationInstances == null || ZoneSystem.instance.m_locationInstances.Count == 0)))
            {
                // Not yet knowable, and not to be remembered as knowable: the tooltip and the
                // menu ask again until the world has a shape of its own to be asked.
                return null;
            }

            // Only the host reaches this line; everybody else gets homes through Take.
            LegendHome found = Dig(world, legend);
            // A null home is stored on purpose. Homes then holds three states: no key means not
            // yet worked out, a null value means homeless, and any other value is the home.
            Homes[legend.Id] = found;
            if (found == null)
            {
                Plugin.Detail($"Legendary rumours: {legend.Prefab} has no home in this world, "
                    + "so no rumour is told about it.");
            }
            else
            {
                Plugin.Log.LogInfo($"Legendary rumours: {legend.Prefab} sleeps in {found.Source} "
                    + $"within {Mathf.RoundToInt(found.Reach)} m of {found.At.ToString("F0")}, "
                    + $"drawn from world seed {world.GetSeed().ToString(CultureInfo.InvariantCulture)}.");
            }

            return found;
        }

        /// <summary>
        /// Draws the home from the world's seed and the legend's id: near a real place of the
        /// chosen kind where the game built one, else on open ground of its land.
        /// </summary>
        private static LegendHome Dig(WorldGenerator land, Legend legend)
        {
            // The seed mixes the world's seed with the legend's id, so each world gives each
            // legend its own draw, and every later roll in this method depends on the order of the
            // calls made on this one Random.
            System.Random dice = new System.Random(Mix(land.GetSeed(), legend.Id));
            LegendDrop chosen = Pick(legend, dice);
            Heightmap.Biome want;
            if (chosen == null || !Lands.TryGetValue(chosen.Source, out want))
            {
                // Nothing here says where it lies.
                return null;
            }

            float scale = WorldShape.LayoutScale;
            float inner = WorldShapeMath.Scaled(MinFromMiddle, scale);
            // The deep north and the ashlands lie near the world's rim, so they are searched out
            // to the rim distance rather than the usual maximum. Both bounds follow the world's
            // layout scale.
            float outer = WorldShapeMath.Scaled((want & (Heightmap.Biome.DeepNorth | Heightmap.Biome.AshLands)) != 0
                ? RimFromMiddle : MaxFromMiddle, scale);

            IReadOnlyList<Vector3> places = RealPlaces(chosen, want);
            if (places != null && places.Count > 0)
            {
                // The place the game itself built is certain to be standing where asked, and it
                // is where the legend will be sent for; the circle is set out round it on the
                // same ground the hunter walks, not round a latitude that may fit no world.
                Vector3 spot = places[dice.Next(places.Count)];
                Vector3 aim = spot;
                // This tries up to 60 spots within 0.6 of the search reach of the real place (at
                // most 420 m), so the circle's middle lands on dry ground of the right land. If
                // none fits, the place itself is kept.
                for (int i = 0; i < 60; i++)
                {
                    double bearing = dice.NextDouble() * Math.PI * 2;
                    float way = (float)dice.NextDouble() * SearchReach * 0.6f;
                    Vector3 at = new Vector3(spot.x + (float)Math.Cos(bearing) * way, 0,
                        spot.z + (float)Math.Sin(bearing) * way);
                    if (Ground(land, at, want))
                    {
                        aim = at;
                        break;
                    }
                }

                // Only x and z count. Height is dropped so the home compares the same way
                // everywhere it is used.
                aim.y = 0;
                return Made(legend, chosen, aim, want, scale);
            }

            // A place with nothing of its own here is rumoured after its land, so a stretch of
            // forest gets the wolf and a fjord gets the wraith; farther out for the lands at the
            // world's rim.
            if (places != null)
            {
                Plugin.Log.LogInfo($"Legendary rumours: {legend.Prefab} would sleep with {chosen.Source}, "
                    + "but this world has none of its places, so a stretch of its land is drawn instead.");
            }

            // This draws a point in the ring between the inner and outer distances, up to Tries
            // times. If no point is dry ground of the wanted land, the legend stays homeless.
            for (int attempt = 0; attempt < Tries; attempt++)
            {
                double bearing = dice.NextDouble() * Math.PI * 2;
                float way = inner + (float)dice.NextDouble() * (outer - inner);
                Vector3 at = new Vector3((float)Math.Cos(bearing) * way, 0,
                    (float)Math.Sin(bearing) * way);
                if (Ground(land, at, want))
                {
                    return Made(legend, chosen, at, want, scale);
                }
            }

            return null;
        }

        private static LegendHome Made(Legend legend, LegendDrop chosen, Vector3 at, Heightmap.Biome biome,
            float scale)
        {
            // The home keeps where it is, how far off still counts as being there, what it was
            // chosen from, and the quarter and band of the world it is told in.
            return new LegendHome
            {
                Id = legend.Id,
                Prefab = legend.Prefab,
                At = at,
                Reach = SearchReach,
                Source = chosen.Source,
                Chest = chosen.Chest,
                Land = biome,
                Quarter = QuarterOf(at),
                Band = BandOf(new Vector2(at.x, at.z).magnitude / Mathf.Max(0.01f, scale)),
                Stars = NeedStars(chosen)
            };
        }

        private static bool Ground(WorldGenerator land, Vector3 at, Heightmap.Biome biome)
        {
            if ((land.GetBiome(at) & biome) == 0)
            {
                return false;
            }

            // Not on water: a place below the water level would send the legend into the sea.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
            // The ground must stand more than one metre above the water. The value 30 is only used
            // when there is no zone system to ask.
            return land.GetHeight(at.x, at.z) > water + 1;
        }

        /// <summary>
        /// The places where its kind sleeps in this world, built and placed by the game's own
        /// world placement, in a fixed order. Null when the kind is not bound to a place.
        /// </summary>
        private static IReadOnlyList<Vector3> RealPlaces(LegendDrop chosen, Heightmap.Biome biome)
        {
            if (!Bound.TryGetValue(chosen.Source, out string[] names))
            {
                return null;
            }

            // A creature that also spawns freely in its land is not tied to its place, so it is
            // rumoured after the land instead.
            if (!chosen.Chest && (SpawnLand(chosen.Source) & biome) != 0)
            {
                return null;
            }

            List<Vector3> found = new List<Vector3>();
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_locationInstances == null)
            {
                // No location list gives an empty list rather than null, which Dig treats as
                // "bound, but none here".
                return found;
            }

            foreach (ZoneSystem.LocationInstance place in zones.m_locationInstances.Values)
            {
                string name = AdminTools.LocationNameOf(place) ?? "";
                foreach (string want in names)
                {
                    if (name.StartsWith(want, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(place.m_position);
                        break;
                    }
                }
            }

            // The dictionary's order is not fixed, so the places are sorted to draw the same
            // one every time.
            found.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
            return found;
        }

        /// <summary>The land a prefab spawns on in this game, or nothing when it never does.</summary>
        internal static Heightmap.Biome SpawnLand(string source)
        {
            Spawns();
            // This returns None when the spawn lists could not be read. Spawns tries again on
            // every call until they can be.
            return source != null && _spawnLands != null && _spawnLands.TryGetValue(source, out Heightmap.Biome land)
                ? land : Heightmap.Biome.None;
        }

        /// <summary>
        /// The stars a drop's creature must carry to count: at most one, never more than the
        /// game's spawn lists let that creature reach, and none for one that never spawns there.
        /// Chests carry no stars.
        /// </summary>
        internal static int NeedStars(LegendDrop drop)
        {
            if (drop == null || drop.Chest || drop.Stars <= 0)
            {
                return 0;
            }

            // A drop needs at most one star. For example, a drop written with 3 stars for a
            // creature whose highest spawn level is 2 (1 star) needs min(3, 1, 1) = 1.
            int need = Mathf.Min(drop.Stars, 1);
            Spawns();
            if (_spawnStars == null || _spawnStars.Count == 0)
            {
                // When no spawn lists could be read, the need is left as written, up to one star.
                return need;
            }

            // A creature missing from the spawn lists never spawns with stars, so it needs 0
            // stars.
            return _spawnStars.TryGetValue(drop.Source, out int best) ? Mathf.Min(need, best) : 0;
        }

        private static void Spawns()
        {
            // _spawnLands only becomes non-null after a full read, so a failed or early read is
            // retried the next time.
            if (_spawnLands != null)
            {
                return;
            }

            GameObject spawner = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneCtrlPrefab : null;
            SpawnSystem system = spawner != null ? spawner.GetComponent<SpawnSystem>() : null;
            if (system == null || system.m_spawnLists == null)
            {
                return;
            }

            Dictionary<string, Heightmap.Biome> lands =
                new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
            Dictionary<string, int> stars = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                foreach (SpawnSystemList list in system.m_spawnLists)
                {
                    if (list == null || list.m_spawners == null)
                    {
                        continue;
                    }

                    foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                    {
                        if (spawn == null || spawn.m_prefab == null || !spawn.m_enabled)
                        {
                            continue;
                        }

                        string name = spawn.m_prefab.name;
                        // A creature listed under several lands collects all of them as flags. For
                        // example, a Mountain entry and a Plains entry give Mountain | Plains.
                        lands[name] = lands.TryGetValue(name, out Heightmap.Biome had)
                            ? had | spawn.m_biome : spawn.m_biome;
                        // m_maxLevel counts the plain level as one, so the stars are one less,
                        // and never below none.
                        stars[name] = Mathf.Max(stars.TryGetValue(name, out int had2) ? had2 : 0,
                            Mathf.Max(0, spawn.m_maxLevel - 1));
                    }
                }
            }
            catch (Exception failed)
            {
                // The stars then stay as written.
                Plugin.Log.LogWarning("Legendary rumours: the game's spawn lists could not be read, "
                    + "so star needs stay as written. " + failed.Message);
                // Returning early leaves both tables null, so nothing half-read is ever used.
                return;
            }

            // Both tables are set together, so a non-null _spawnLands means _spawnStars was filled
            // by the same read.
            _spawnLands = lands;
            _spawnStars = stars;
        }

        /// <summary>
        /// One of the legend's usable drops, weighted by its percent; bosses and drops the
        /// legend's tier does not allow are skipped.
        /// </summary>
        private static LegendDrop Pick(Legend legend, System.Random rng)
        {
            List<LegendDrop> usable = new List<LegendDrop>();
            float total = 0;
            foreach (LegendDrop drop in legend.Drops ?? new LegendDrop[0])
            {
                // A usable drop needs a positive percent, a source with a told place kind, a
                // source that is not a boss, and a tier that allows it.
                if (drop == null || drop.Percent <= 0 || string.IsNullOrEmpty(drop.Source)
                    || !Places.ContainsKey(drop.Source)
                    || Fixed(drop.Source) || !Allowed(legend, drop))
                {
                    continue;
                }

                usable.Add(drop);
                total += drop.Percent;
            }

            if (usable.Count == 0)
            {
                return null;
            }

            // This is a weighted pick. With percents 30 and 70 and a roll of 0.5, at = 50:
            // subtracting 30 leaves 20, then subtracting 70 goes below zero, so the second drop is
            // picked.
            float at = (float)rng.NextDouble() * total;
            foreach (LegendDrop drop in usable)
            {
                at -= drop.Percent;
                if (at <= 0)
                {
                    return drop;
                }
            }

            // Float rounding can leave at just above zero after the last drop, so the last drop is
            // returned in that case.
            return usable[usable.Count - 1];
        }

        /// <summary>A non-negative seed from the world's seed and the legend's id.</summary>
        private static int Mix(int seed, string id)
        {
            // Overflow must wrap here. The mask clears the sign bit, so System.Random always gets
            // a seed of zero or above.
            unchecked
            {
                uint hash = 2166136261u ^ (uint)seed;
                foreach (char letter in id)
                {
                    hash = (hash ^ letter) * 16777619u;
                }

                // Clearing the top bit maps a hash of 0x80000005 to 5 rather than a negative
                // number.
                return (int)hash & int.MaxValue;
            }
        }

        /// <summary>Which of eight compass points a place lies towards, north first.</summary>
        private static int QuarterOf(Vector3 at)
        {
            // Atan2 is taken as (x, z), so +z reads as north (0°) and +x as east (90°).
            float angle = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg;
            if (angle < 0)
            {
                angle += 360;
            }

            // Rounding to the nearest 45° step makes 350° come out as 8, and % 8 turns that back
            // into 0, north. The result indexes Quarters.
            return Mathf.RoundToInt(angle / 45f) % 8;
        }

        /// <summary>Inner, middle or outer, by distance from the world's middle.</summary>
        private static int BandOf(float reach)
        {
            // The distance is given unscaled, so these bounds hold for any layout scale. For
            // example, 5000 m is band 1, the middle band.
            if (reach < 3500)
            {
                return 0;
            }

            return reach < 7000 ? 1 : 2;
        }

        internal static string Where(LegendHome home)
        {
            return Loc.T("rumour_where",
                Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant()),
                Loc.T("rumour_quarter_" + Quarters[home.Quarter]),
                Loc.T("rumour_band_" + Bands[home.Band]));
        }

        /// <summary>Where the home lies as seen from a place: its land, quarter, distance and way.</summary>
        internal static string WhereFrom(LegendHome home, Vector3 from)
        {
            Vector3 way = home.At - from;
            way.y = 0;
            float distance = way.magnitude;
            // Distances under 2 km are rounded to hundreds of metres, with at least 100 m shown.
            // For example, 1449 m shows as 1400 m and 30 m as 100 m. Farther ones are shown in
            // whole kilometres, so 2600 m shows as 3 km.
            string far = distance < 2000
                ? Loc.T("rumour_dist_m",
                    (Mathf.Max(1, Mathf.RoundToInt(distance / 100f)) * 100).ToString(CultureInfo.InvariantCulture))
                : Loc.T("rumour_dist_km", Mathf.RoundToInt(distance / 1000f).ToString(CultureInfo.InvariantCulture));
            string land = Loc.T("rumour_land_" + home.Land.ToString().ToLowerInvariant());
            string quarter = Loc.T("rumour_quarter_" + Quarters[home.Quarter]);
            // Inside the reach, the hint names only the land and the quarter, because a distance
            // and a way would point at the middle of the circle.
            if (distance <= home.Reach)
            {
                return Loc.T("rumour_where_here", land, quarter);
            }

            // The way is the quarter of the vector from the watcher to the home, not the home's
            // quarter of the world.
            return Loc.T("rumour_where_from", land, quarter, far, Loc.T("rumour_dir_" + Quarters[QuarterOf(way)]));
        }

        /// <summary>What kind of place the legend sleeps in, with the stars its keeper carries.</summary>
        internal static string Place(LegendHome home)
        {
            if (LegendCaches.On)
            {
                return Loc.T("rumour_place_cache");
            }

            string place = Places.TryGetValue(home.Source, out string key) ? Loc.T("rumour_place_" + key) : home.Source;
            if (home.Stars >= 2)
            {
                return Loc.T("rumour_place_star2", place);
            }

            return home.Stars == 1 ? Loc.T("rumour_place_star1", place) : place;
        }

        /// <summary>Legends above the first tier are only told once the first boss has fallen.</summary>
        internal static bool Open(Legend legend)
        {
            if (TierOf(legend) <= 1)
            {
                return true;
            }

            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GateKeyOf(legend));
        }

        internal static string GateKeyOf(Legend legend)
        {
            // Every tier above the first is gated by the first boss's key alone, whatever the
            // tier.
            return TierOf(legend) > 1 ? BossKeys[0] : "";
        }

        internal static string GateOf(Legend legend)
        {
            string boss = BossNames[0];
            return Localization.instance == null ? boss : Localization.instance.Localize(boss);
        }

        private static string Body(Legend legend, LegendHome home, Vector3 from)
        {
            string body = Rumour(legend, home, from);
            if (!Mapped)
            {
                return body;
            }

            return body + "\n\n" + Loc.T(LegendCaches.On ? "rumour_map_hint_cache" : "rumour_map_hint");
        }

        internal static string Rumour(Legend legend, LegendHome home, Vector3 from)
        {
            string key = "rumour_hugin_body_" + legend.Id;
            if (!Loc.Has("English", key))
            {
                key = "rumour_hugin_body";
            }

            string told = Loc.T(key, SupporterLegendaries.NameOf(legend), WhereFrom(home, from), Place(home));
            if (LegendCaches.On)
            {
                told = told + "\n\n" + Loc.T("rumour_cache_hint",
                    LegendCaches.Days.ToString(CultureInfo.InvariantCulture));
            }

            return told;
        }

        /// <summary>
        /// Looks every few seconds whether the local character has settled in the land of a
        /// legend's home, marks it and lets Hugin tell it once. At most one new home is worked
        /// out per look.
        /// </summary>
        internal static void Tick()
        {
            // Looks are throttled to once every Every seconds. Caches are ticked here even while
            // rumours are off.
            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + Every;
            LegendCaches.Tick();
            if (!On)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || Tutorial.instance == null || WorldGenerator.instance == null
                || (!Deciding && !LegendCaches.Known))
            {
                return;
            }

            Refresh();
            Heightmap.Biome standing = player.GetCurrentBiome();
            // Changing land restarts the settle timer, so a character has to stay Settle seconds
            // in one land.
            if (standing != _standingIn)
            {
                _standingIn = standing;
                _standingSince = Time.time;
                return;
            }

            if (Time.time < _standingSince + Settle || Time.time < _quiet)
            {
                return;
            }

            bool dug = false;
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend == null || string.IsNullOrEmpty(legend.Id))
                {
                    continue;
                }

                // At most one unknown home is worked out per look. When a second one comes up, the
                // next look is moved to now, so the rest follow one per frame instead of one per
                // Every seconds.
                if (!Homes.ContainsKey(legend.Id))
                {
                    if (!Deciding)
                    {
                        continue;
                    }

                    if (dug)
                    {
                        _next = Time.time;
                        return;
                    }

                    dug = true;
                }

                LegendHome home = Home(legend);
                if (home == null)
                {
                    // A legend worked out as homeless is marked as told, so it is never offered
                    // again. A home that cannot be known yet is not marked, and is asked again
                    // later.
                    if (Decided(legend))
                    {
                        Told.Add(legend.Id);
                    }

                    continue;
                }

                if (home.Land != standing || !Open(legend))
                {
                    continue;
                }

                string name = SupporterLegendaries.NameOf(legend);
                try
                {
                    // The pin is added once. If Mark fails, it is tried again on a later look.
                    if (!Pinned.Contains(legend.Id) && Mark(home, name))
                    {
                        Pinned.Add(legend.Id);
                    }

                    RumourJournal.Heard(player, legend.Id);
                    // Told.Add returning false means this tale was already told this session. The
                    // tutorial check covers tales seen in earlier sessions.
                    if (!Told.Add(legend.Id) || player.HaveSeenTutorial("mp_rumour_" + legend.Id))
                    {
                        continue;
                    }

                    if (BossHugin.Show(player, "mp_rumour_" + legend.Id, Body(legend, home, player.transform.position),
                        Loc.T("rumour_hugin_label", name), Loc.T("rumour_hugin_topic", name)))
                    {
                        Plugin.Log.LogInfo("Legendary rumours: Hugin told this character where "
                            + legend.Prefab + " sleeps.");
                    }

                    // After one tale, Hugin stays quiet for Between seconds, and the look ends so
                    // no second tale follows.
                    _quiet = Time.time + Between;
                    return;
                }
                catch (Exception failed)
                {
                    // Only the first failure is logged, so a repeating failure does not fill the
                    // log every two seconds.
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log.LogWarning("Legendary rumours: the raven could not bring a rumour, so nothing "
                            + "is said. Everything else carries on. " + failed.Message);
                    }
                }
            }
        }

        /// <summary>Puts the legend's pin and search circle on the map, unless a saved pin is there.</summary>
        private static bool Mark(LegendHome home, string name)
        {
            Minimap map = Minimap.instance;
            if (!Mapped || map == null)
            {
                return false;
            }

            string label = PinName(name);
            // A saved pin from an earlier session is kept as it is, and only its circle is put
            // back.
            if (Saved(map, name) != null)
            {
                Circle(map, home);
                return true;
            }

            Search(home, out Vector3 middle, out float reach);
            Minimap.PinData pin = map.AddPin(middle, Minimap.PinType.Boss, label, true, false, 0L,
                default(Splatform.PlatformUserID));
            if (pin == null)
            {
                return false;
            }

            // The pin is added as a saved Boss pin, which is what Saved and Refresh look for when
            // matching.
            pin.m_doubleSize = true;
            Circle(map, home);
            Plugin.Log.LogInfo("Legendary rumours: a search circle " + Mathf.RoundToInt(reach * 2f)
                + " m across was put on this character's map around " + middle.ToString("F0") + ".");
            return true;
        }

        private static string PinName(string name)
        {
            return Loc.T(LegendCaches.On ? "rumour_pin_cache" : "rumour_pin", name);
        }

        /// <summary>The saved pin already carrying this legend's name, in either wording.</summary>
        private static Minimap.PinData Saved(Minimap map, string name)
        {
            // Pins can be null when m_pins could not be reached. Then no saved pin is ever found.
            List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
            if (pins == null)
            {
                return null;
            }

            string plain = Loc.T("rumour_pin", name);
            string cache = Loc.T("rumour_pin_cache", name);
            foreach (Minimap.PinData pin in pins)
            {
                // Only saved pins match, and both wordings are checked, so switching caches on or
                // off keeps one pin instead of adding a second.
                if (pin != null && pin.m_save && (pin.m_name == plain || pin.m_name == cache))
                {
                    return pin;
                }
            }

            return null;
        }

        /// <summary>The middle and reach of the circle searched, narrowed by caches when they have one.</summary>
        internal static void Search(LegendHome home, out Vector3 middle, out float reach)
        {
            // Caches may narrow the search to a smaller circle. Otherwise the home's own middle
            // and reach are used.
            if (!LegendCaches.Search(home.Id, home.At, home.Reach, out middle, out reach))
            {
                middle = home.At;
                reach = home.Reach;
            }
        }

        private static void Circle(Minimap map, LegendHome home)
        {
            Search(home, out Vector3 middle, out float reach);
            if (Areas.TryGetValue(home.Id, out Minimap.PinData area) && area != null)
            {
                List<Minimap.PinData> pins = Pins != null ? Pins(map) : null;
                // The remembered circle is only moved if the map still holds it. Otherwise a new
                // one is added in its place.
                if (pins == null || pins.Contains(area))
                {
                    area.m_pos = middle;
                    // m_worldSize is a diameter, so it is twice the reach: a 700 m reach gives a
                    // 1400 m circle.
                    area.m_worldSize = reach * 2f;
                    return;
                }
            }

            Minimap.PinData added = map.AddPin(middle, Minimap.PinType.EventArea, "", false, false, 0L,
                default(Splatform.PlatformUserID));
            if (added != null)
            {
                added.m_worldSize = reach * 2f;
                Areas[home.Id] = added;
            }
        }

        /// <summary>
        /// Keeps saved pins in step with their homes, and takes a circle away once its pin has
        /// been removed.
        /// </summary>
        private static void Refresh()
        {
            Minimap map = Minimap.instance;
            if (!Mapped || map == null || Pins == null)
            {
                return;
            }

            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend == null || string.IsNullOrEmpty(legend.Id)
                    || !Homes.TryGetValue(legend.Id, out LegendHome home) || home == null)
                {
                    continue;
                }

                string name = SupporterLegendaries.NameOf(legend);
                Minimap.PinData pin = Saved(map, name);
                // A saved pin the player has removed also takes its circle off the map and forgets
                // it.
                if (pin == null)
                {
                    if (Areas.TryGetValue(legend.Id, out Minimap.PinData gone))
                    {
                        if (gone != null)
                        {
                            map.RemovePin(gone);
                        }

                        Areas.Remove(legend.Id);
                    }

                    continue;
                }

                string label = PinName(name);
                Search(home, out Vector3 middle, out _);
                // The pin is rewritten when its size, name or place has drifted from the home, or
                // when it has been moved more than 1 m.
                if (!pin.m_doubleSize || pin.m_worldSize > 0 || pin.m_name != label
                    || Utils.DistanceXZ(pin.m_pos, middle) > 1)
                {
                    pin.m_doubleSize = true;
                    pin.m_worldSize = 0;
                    pin.m_name = label;
                    pin.m_pos = middle;
                    if (Areas.TryGetValue(legend.Id, out Minimap.PinData area) && area != null)
                    {
                        area.m_pos = middle;
                    }

                    // The pin's map element is destroyed so the map draws it again with the new
                    // name and place.
                    if (pin.m_uiElement != null)
                    {
                        UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
                        pin.m_uiElement = null;
                    }
                }

                Circle(map, home);
            }
        }

        internal static string PinName(Legend legend)
        {
            return Loc.T("rumour_pin", SupporterLegendaries.NameOf(legend));
        }

        internal static Minimap.PinData PinOf(Minimap map, Legend legend)
        {
            List<Minimap.PinData> pins = map != null && legend != null && Pins != null ? Pins(map) : null;
            if (pins == null)
            {
                return null;
            }

            string name = SupporterLegendaries.NameOf(legend);
            string plain = Loc.T("rumour_pin", name);
            // The cache wording is only matched when that key exists in English, so a missing key
            // cannot match a placeholder text.
            string cache = Loc.Has("English", "rumour_pin_cache") ? Loc.T("rumour_pin_cache", name) : null;
            foreach (Minimap.PinData pin in pins)
            {
                if (pin != null && pin.m_save && (pin.m_name == plain || (cache != null && pin.m_name == cache)))
                {
                    return pin;
                }
            }

            return null;
        }

        /// <summary>The home already worked out for this legend, without working one out.</summary>
        internal static LegendHome KnownHome(Legend legend)
        {
            if (legend == null || string.IsNullOrEmpty(legend.Id) || !Homes.TryGetValue(legend.Id, out LegendHome home))
            {
                return null;
            }

            return home;
        }

        /// <summary>Worked out on this world and found to have no home.</summary>
        internal static bool Homeless(Legend legend)
        {
            return legend != null && !string.IsNullOrEmpty(legend.Id)
                && Homes.TryGetValue(legend.Id, out LegendHome home) && home == null;
        }

        /// <summary>Marks the legend's place again and opens the map on it.</summary>
        internal static bool ShowAgain(Legend legend)
        {
            LegendHome home = Home(legend);
            Minimap map = Minimap.instance;
            if (home == null || map == null || !Mapped || !Mark(home, SupporterLegendaries.NameOf(legend)))
            {
                return false;
            }

            // The pin is recorded, so Tick will not try to add it again.
            Pinned.Add(legend.Id);
            Search(home, out Vector3 middle, out _);
            map.ShowPointOnMap(middle);
            return true;
        }

        /// <summary>Whether the home is a cache, creature, cave, dungeon or chest.</summary>
        internal static string FromKind(LegendHome home)
        {
            // While caches are on, every home is told as a cache, whatever its source.
            if (Loc.Has("English", "rumour_place_cache") && Place(home) == Loc.T("rumour_place_cache"))
            {
                return "cache";
            }

            string source = home.Source ?? "";
            string place = Places.TryGetValue(source, out string key) ? key : "";
            string kind = KindOf(source);
            if (kind == "cache" || place.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "cache";
            }

            if (!home.Chest)
            {
                return "creature";
            }

            if (place == "cave" || source.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "cave";
            }

            return kind == "dungeon" ? "dungeon" : "chest";
        }

        /// <summary>
        /// How much likelier a drop is at this place: favoured inside its legend's home, and
        /// held back outside it when finds are narrowed.
        /// </summary>
        internal static float Pull(Legend legend, LegendDrop drop, Vector3 at)
        {
            // Bosses are not shifted by the home either way.
            if (legend == null || drop == null || Fixed(drop.Source))
            {
                return 1;
            }

            float outside = LegendFinds.Outside;
            bool narrowed = outside < 1;
            // With finds not narrowed and rumours off, nothing changes. With finds narrowed, the
            // home still counts even while rumours are off.
            if (!narrowed && !On)
            {
                return 1;
            }

            LegendHome home = Home(legend);
            if (home == null)
            {
                return 1;
            }

            // Inside the home, a drop is Favour (4) times as likely. Outside it, the narrowing
            // factor applies, or nothing changes.
            if (Utils.DistanceXZ(home.At, at) <= home.Reach)
            {
                return Favour;
            }

            return narrowed ? outside : 1;
        }

        internal static bool Inside(Legend legend, Vector3 at)
        {
            LegendHome home = Home(legend);
            return home != null && Utils.DistanceXZ(home.At, at) <= home.Reach;
        }

        internal static float InsideFavour => Favour;

        internal static bool Known(string source)
        {
            // A source counts as known only when it has both a land and a kind.
            return !string.IsNullOrEmpty(source) && Lands.ContainsKey(source) && Kinds.ContainsKey(source);
        }

        internal static string KindOf(string source)
        {
            return source != null && Kinds.TryGetValue(source, out string kind) ? kind : "";
        }

        internal static Heightmap.Biome LandOf(string source)
        {
            return source != null && Lands.TryGetValue(source, out Heightmap.Biome land) ? land : Heightmap.Biome.None;
        }

        /// <summary>Bosses and mini bosses stay where they are and are never rumoured.</summary>
        internal static bool Fixed(string source)
        {
            string kind = KindOf(source);
            return kind == "boss" || kind == "mini_boss";
        }

        internal static int LandTier(Heightmap.Biome land)
        {
            switch (land)
            {
                case Heightmap.Biome.Meadows:
                    return 1;
                case Heightmap.Biome.BlackForest:
                    return 2;
                case Heightmap.Biome.Swamp:
                // The ocean counts as the third tier, the same as the swamp.
                case Heightmap.Biome.Ocean:
                    return 3;
                case Heightmap.Biome.Mountain:
                    return 4;
                case Heightmap.Biome.Plains:
                    return 5;
                case Heightmap.Biome.Mistlands:
                    return 6;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                    return 7;
                default:
                    return 0;
            }
        }

        /// <summary>The tier a legend belongs to, read from its tier's name; zero when unknown.</summary>
        internal static int TierOf(Legend legend)
        {
            string name = legend != null && legend.Tier != null ? legend.Tier.Name : null;
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            string lower = name.ToLowerInvariant();
            // "deep north" has no entry in TierWords, so it is checked first and gives the hardest
            // tier.
            if (lower.Contains("deep north"))
            {
                return HardestTier;
            }

            // Words are searched from the hardest down, so a name holding two land words takes the
            // higher tier. A match at index i gives tier i + 1, so "plains" gives 5.
            for (int i = TierWords.Length - 1; i >= 0; i--)
            {
                if (lower.Contains(TierWords[i]))
                {
                    return i + 1;
                }
            }

            return 0;
        }

        /// <summary>How hard a source is: its land's tier, raised by its kind and, for creatures, its stars.</summary>
        internal static int Difficulty(string source, int stars)
        {
            int tier = LandTier(LandOf(source));
            if (tier == 0)
            {
                return 0;
            }

            int bonus = KindBonus.TryGetValue(KindOf(source), out int extra) ? extra : 0;
            // Chests never add stars.
            bool starred = !source.StartsWith("TreasureChest_", StringComparison.Ordinal);
            // The difficulty is capped at HardestTier. For example, a Mountain elite (4 + 1) with
            // 2 stars gives 7, and with 3 stars it still gives 7.
            return Mathf.Min(tier + bonus + (starred ? Mathf.Max(0, stars) : 0), HardestTier);
        }

        internal static bool Hard(LegendDrop drop)
        {
            if (drop == null)
            {
                return false;
            }

            string kind = KindOf(drop.Source);
            return kind == "elite" || kind == "dungeon" || kind == "mini_boss" || kind == "boss"
                || (!drop.Chest && drop.Stars > 0);
        }

        /// <summary>The key of the boss that opens a legend's tier, or empty for the first tier.</summary>
        internal static string TierKey(Legend legend)
        {
            int tier = TierOf(legend);
            // Tier 2 needs BossKeys[0] and tier 3 needs BossKeys[1]. Tiers above HardestTier use
            // the last key.
            return tier >= 2 ? BossKeys[Mathf.Min(tier, HardestTier) - 2] : "";
        }

        internal static string TierBoss(Legend legend)
        {
            int tier = TierOf(legend);
            string boss = tier < 2 ? "" : BossNames[Mathf.Min(tier, HardestTier) - 2];
            return Localization.instance == null || boss.Length <= 0 ? boss : Localization.instance.Localize(boss);
        }

        internal static bool TierBeaten(Legend legend)
        {
            string key = TierKey(legend);
            return key.Length == 0 || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
        }

        internal static bool Earned(Legend legend, LegendDrop drop)
        {
            // A drop whose land is at least as hard as the legend's tier is earned without any
            // boss key. Unknown sources always are.
            if (drop == null || !Known(drop.Source) || LandTier(LandOf(drop.Source)) >= TierOf(legend))
            {
                return true;
            }

            return TierBeaten(legend);
        }

        /// <summary>A drop may carry a legend only when it is at least as hard as the legend's tier.</summary>
        internal static bool Allowed(Legend legend, LegendDrop drop)
        {
            int tier = TierOf(legend);
            if (tier == 0 || drop == null || !Known(drop.Source))
            {
                return true;
            }

            // From tier 3 upward, drops from the first two lands are never allowed, however many
            // stars or kind bonus they carry.
            if (tier >= 3 && LandTier(LandOf(drop.Source)) < 3)
            {
                return false;
            }

            return Difficulty(drop.Source, drop.Stars) >= tier;
        }

        private static Dictionary<string, Heightmap.Biome> StonePrefixes()
        {
            if (_stones != null)
            {
                return _stones;
            }

            _stones = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
            foreach (Saga.Stone stone in Saga.Stones)
            {
                if (stone != null && !string.IsNullOrEmpty(stone.Prefab))
                {
                    // Keys end in "_", so one stone's prefix cannot match the start of a longer
                    // stone name.
                    _stones["MP_Saga_" + stone.Prefab + "_"] = stone.Biome;
                }
            }

            return _stones;
        }

        /// <summary>
        /// A stone speaks of legends of its own land; a mountain stone also of lands that have
        /// no stone of their own.
        /// </summary>
        private static bool Carries(Heightmap.Biome stone, Heightmap.Biome home)
        {
            if (home == stone)
            {
                return true;
            }

            // Only a mountain stone speaks for lands that have no stone of their own.
            if (stone != Heightmap.Biome.Mountain)
            {
                return false;
            }

            foreach (Saga.Stone other in Saga.Stones)
            {
                if (other != null && other.Biome == home)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The line a saga stone adds about the nearest legend of its land, or empty.</summary>
        internal static string StoneLine(Vector3 at, string label)
        {
            if (!On || string.IsNullOrEmpty(label))
            {
                return "";
            }

            Heightmap.Biome land = Heightmap.Biome.None;
            // The first prefix that matches gives the land. The dictionary's order is not fixed,
            // so prefixes should not overlap.
            foreach (KeyValuePair<string, Heightmap.Biome> stone in StonePrefixes())
            {
                if (label.StartsWith(stone.Key, StringComparison.Ordinal))
                {
                    land = stone.Value;
                    break;
                }
            }

            if (land == Heightmap.Biome.None)
            {
                return "";
            }

            Legend legend = Nearest(at, land);
            if (legend == null)
            {
                return "";
            }

            LegendHome home = Home(legend);
            if (home == null)
            {
                return "";
            }

            // Reading a stone also tells the caches a hint was heard here.
            LegendCaches.Hint(Player.m_localPlayer, legend.Id, at);
            return Loc.T("rumour_stone_line", SupporterLegendaries.NameOf(legend), WhereFrom(home, at), Place(home));
        }

        private static Legend Nearest(Vector3 at, Heightmap.Biome stoneLand)
        {
            Legend nearest = null;
            float best = float.MaxValue;
            foreach (Legend legend in SupporterLegendaries.All)
            {
                // This may work out homes for every legend at once, unlike Tick, which works out
                // one per look.
                LegendHome home = Home(legend);
                if (home == null || !Carries(stoneLand, home.Land) || !Open(legend))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(home.At, at);
                if (distance < best)
                {
                    best = distance;
                    nearest = legend;
                }
            }

            return nearest;
        }

        /// <summary>
        /// The order follows QuarterOf: index 0 is north, going clockwise in 45° steps.
        /// </summary>
        private static readonly string[] Quarters =
            { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

        private static readonly string[] Bands = { "inner", "middle", "outer" };

        /// <summary>The kind of place each source is told as.</summary>
        private static readonly Dictionary<string, string> Places = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "TreasureChest_mountains", "tower" },
            { "TreasureChest_mountaincave", "cave" },
            { "Fenring", "fenring" },
            { "Fenring_Cultist", "cultist" },
            { "TreasureChest_sunkencrypt", "crypt" },
            { "Wraith", "wraith" },
            { "Draugr_Elite", "draugr" },
            { "GoblinBrute", "berserker" },
            { "TreasureChest_dvergr_loose_stone", "dig" },
            { "TreasureChest_dvergrtown", "hall" },
            { "TreasureChest_dvergrtower", "watchtower" },
            { "DvergerMage", "mage" },
            { "DvergerMageFire", "mage" },
            { "SeekerBrute", "seeker" },
            { "TreasureChest_charredfortress", "fortress" },
            { "TreasureChest_ashland_stone", "ashstone" },
            { "Morgen", "morgen" },
            { "Charred_Melee", "charred" },
            { "Charred_Archer", "archer" },
            { "Charred_Twitcher", "twitcher" },
            { "Charred_Mage", "warlock" },
            { "FallenValkyrie", "valkyrie" },
            { "BonemawSerpent", "bonemaw" },
            { "TreasureChest_deepnorth_village", "village" },
            { "GoblinShaman", "shaman" },
            { "TreasureChest_heath", "heath" },
            { "SeekerQueen", "queen" },
            { "DvergerMageIce", "mage" },
            { "DvergerMageSupport", "mage" },
            { "Charred_Melee_Dyrnwyn", "lord" },
            { "Fader", "fader" },
            { "MP_RedOne", "redone" },
            { "MP_Ulfarr", "ulfarr" },
            { "MP_Hraevengr", "hraevengr" },
            { "TreasureChest_morkhalla", "morkhalla" },
            { "DvergerDeepNorth", "dvergr_north" },
            { "GoblinDeepNorth", "fuling_north" }
        };

        /// <summary>The land each source belongs to.</summary>
        private static readonly Dictionary<string, Heightmap.Biome> Lands =
            new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
        {
            { "TreasureChest_mountains", Heightmap.Biome.Mountain },
            { "TreasureChest_mountaincave", Heightmap.Biome.Mountain },
            { "Fenring", Heightmap.Biome.Mountain },
            { "Fenring_Cultist", Heightmap.Biome.Mountain },
            { "TreasureChest_sunkencrypt", Heightmap.Biome.Swamp },
            { "Wraith", Heightmap.Biome.Swamp },
            { "Draugr_Elite", Heightmap.Biome.Swamp },
            { "GoblinBrute", Heightmap.Biome.Plains },
            { "TreasureChest_dvergr_loose_stone", Heightmap.Biome.Mistlands },
            { "TreasureChest_dvergrtown", Heightmap.Biome.Mistlands },
            { "TreasureChest_dvergrtower", Heightmap.Biome.Mistlands },
            { "DvergerMage", Heightmap.Biome.Mistlands },
            { "DvergerMageFire", Heightmap.Biome.Mistlands },
            { "SeekerBrute", Heightmap.Biome.Mistlands },
            { "TreasureChest_charredfortress", Heightmap.Biome.AshLands },
            { "TreasureChest_ashland_stone", Heightmap.Biome.AshLands },
            { "Morgen", Heightmap.Biome.AshLands },
            { "Charred_Melee", Heightmap.Biome.AshLands },
            { "Charred_Archer", Heightmap.Biome.AshLands },
            { "Charred_Twitcher", Heightmap.Biome.AshLands },
            { "Charred_Mage", Heightmap.Biome.AshLands },
            { "FallenValkyrie", Heightmap.Biome.AshLands },
            { "BonemawSerpent", Heightmap.Biome.AshLands },
            { "TreasureChest_deepnorth_village", Heightmap.Biome.DeepNorth },
            { "GoblinShaman", Heightmap.Biome.Plains },
            { "TreasureChest_heath", Heightmap.Biome.Plains },
            { "SeekerQueen", Heightmap.Biome.Mistlands },
            { "DvergerMageIce", Heightmap.Biome.Mistlands },
            { "DvergerMageSupport", Heightmap.Biome.Mistlands },
            { "Charred_Melee_Dyrnwyn", Heightmap.Biome.AshLands },
            { "Fader", Heightmap.Biome.AshLands },
            { "MP_RedOne", Heightmap.Biome.AshLands },
            { "MP_Ulfarr", Heightmap.Biome.Mountain },
            { "MP_Hraevengr", Heightmap.Biome.Mountain },
            { "TreasureChest_morkhalla", Heightmap.Biome.DeepNorth },
            { "DvergerDeepNorth", Heightmap.Biome.DeepNorth },
            { "GoblinDeepNorth", Heightmap.Biome.DeepNorth }
        };

        /// <summary>What sort of source each one is.</summary>
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "TreasureChest_mountains", "ruin" },
            { "TreasureChest_mountaincave", "dungeon" },
            { "Fenring", "elite" },
            { "Fenring_Cultist", "elite" },
            { "TreasureChest_sunkencrypt", "dungeon" },
            { "Wraith", "elite" },
            { "Draugr_Elite", "elite" },
            { "GoblinBrute", "elite" },
            { "TreasureChest_dvergr_loose_stone", "ruin" },
            { "TreasureChest_dvergrtown", "dungeon" },
            { "TreasureChest_dvergrtower", "dungeon" },
            { "DvergerMage", "elite" },
            { "DvergerMageFire", "elite" },
            { "SeekerBrute", "elite" },
            { "TreasureChest_charredfortress", "dungeon" },
            { "TreasureChest_ashland_stone", "ruin" },
            { "Morgen", "elite" },
            { "Charred_Melee", "creature" },
            { "Charred_Archer", "creature" },
            { "Charred_Twitcher", "creature" },
            { "Charred_Mage", "elite" },
            { "FallenValkyrie", "elite" },
            { "BonemawSerpent", "elite" },
            { "TreasureChest_deepnorth_village", "ruin" },
            { "GoblinShaman", "elite" },
            { "TreasureChest_heath", "ruin" },
            { "SeekerQueen", "boss" },
            { "DvergerMageIce", "elite" },
            { "DvergerMageSupport", "elite" },
            { "Charred_Melee_Dyrnwyn", "mini_boss" },
            { "Fader", "boss" },
            { "MP_RedOne", "boss" },
            { "MP_Ulfarr", "boss" },
            { "MP_Hraevengr", "boss" },
            { "TreasureChest_morkhalla", "dungeon" },
            { "DvergerDeepNorth", "elite" },
            { "GoblinDeepNorth", "creature" }
        };

        /// <summary>
        /// These are the dvergr locations shared by every dvergr mage kind.
        /// </summary>
        private static readonly string[] Dvergr =
        {
            "Mistlands_DvergrTownEntrance", "Mistlands_GuardTower", "Mistlands_Harbour",
            "Mistlands_Excavation", "Mistlands_DvergrBossEntrance"
        };

        /// <summary>The game's locations each source is bound to, by name prefix.</summary>
        private static readonly Dictionary<string, string[]> Bound = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "TreasureChest_mountaincave", new[] { "MountainCave" } },
            { "Fenring_Cultist", new[] { "MountainCave" } },
            { "TreasureChest_sunkencrypt", new[] { "SunkenCrypt" } },
            { "TreasureChest_dvergrtown", new[] { "Mistlands_DvergrTownEntrance" } },
            { "TreasureChest_dvergrtower", new[] { "Mistlands_GuardTower" } },
            { "TreasureChest_charredfortress", new[] { "CharredFortress" } },
            { "TreasureChest_morkhalla", new[] { "MorkHalla" } },
            { "GoblinBrute", new[] { "GoblinCamp" } },
            { "GoblinShaman", new[] { "GoblinCamp" } },
            { "DvergerMage", Dvergr },
            { "DvergerMageFire", Dvergr },
            { "DvergerMageIce", Dvergr },
            { "DvergerMageSupport", Dvergr },
            { "Morgen", new[] { "MorgenHole" } },
            { "Charred_Mage", new[] { "CharredFortress" } }
        };

        /// <summary>
        /// Kinds missing from this table add nothing to the difficulty.
        /// </summary>
        private static readonly Dictionary<string, int> KindBonus = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "creature", 0 },
            { "ruin", 0 },
            { "elite", 1 },
            { "dungeon", 1 },
            { "mini_boss", 2 },
            { "boss", 3 }
        };

        private static readonly string[] TierWords =
            { "meadows", "black forest", "swamp", "mountain", "plains", "mistlands", "ashlands" };

        /// <summary>
        /// BossKeys and BossNames go in the same order, with index 0 opening tier 2.
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        private static readonly string[] BossNames =
        {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
            "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader"
        };

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Homes, Told, Pinned and Areas last for one world and are cleared by Reset.
        /// </summary>
        private static readonly Dictionary<string, LegendHome> Homes =
            new Dictionary<string, LegendHome>(StringComparer.Ordinal);

        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        private static readonly HashSet<string> Pinned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Areas holds the circle added for each legend, so it can be moved or removed rather than
        /// added again.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Areas =
            new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
    }
}
