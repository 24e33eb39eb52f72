/*
 * Builds every village layout as a Jotunn location prefab and registers it with ZoneManager, then
 * looks after villagers while the game runs. Register runs once, when vanilla locations become
 * available. It builds the base village and then the near-start, tier, biome and culture variants,
 * each reusing the base config as "far". Every builder places real game pieces as children of a
 * location container and lines each one up from the local positions of its snap points. The static
 * _style picks the palette: Use or UseCulture sets it before a build and a finally block clears
 * it, and while it is null the piece properties fall back to wood defaults. When Sketching is set,
 * Instantiate records blueprint parts instead of spawning, so Sketch reuses the same builders;
 * Tick drives villager upkeep, greetings and trade.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Village
    {
        /// <summary>
        /// The palette the builders read right now; null means every piece property uses its wood
        /// or stone default. Each registration sets it and clears it again in a finally block, so a
        /// build that throws cannot hand its palette to the next one.
        /// </summary>
        private static Style _style;

        // The wall, floor, roof, gable, torch and stone ring a village builds with, and how many
        // wall courses make it about two metres tall.
        private sealed class Style
        {
            public string Wall;
            public int Courses;
            public string Floor;
            public string Roof;
            public string Gable;
            public string Torch;
            public string Ring;

            // The post every high house stands on, and how far off the ground its floor sits.
            public string Pole;
            public float Lift;

            /// <summary>
            /// Per-hut yaw overrides read by HutYaw for huts 0 to 2 in Build; null or a short array
            /// keeps Build's fallback angles. Only UseCulture fills it.
            /// </summary>
            public float[] Yaws;
            /// <summary>
            /// When set, Mirrored flips tier plots across the X axis, but only for tiers whose
            /// numeric value is 2 or more.
            /// </summary>
            public bool Mirror;
        }

        /// <summary>
        /// One row per biome kind 0 to 5, in the same order as the container names in Container.
        /// Each row lists wall prefabs in order of preference, and Choose takes the first one the
        /// PrefabManager knows.
        /// </summary>
        private static readonly string[][] BiomeWalls = new[]
        {
            new[] { "wood_wall_half" },
            new[] { "stone_wall_2x1", "wood_wall_half" },
            new[] { "woodwall", "wood_wall_half" },
            new[] { "blackmarble_tile_wall_2x2", "stone_wall_2x1" },
            new[] { "Piece_grausten_wall_2x2", "stone_wall_2x1" },
            new[] { "stone_wall_2x1", "wood_wall_half" }
        };

        /// <summary>
        /// Floor preferences per biome kind, read by Use; "wood_floor" is the fallback when no
        /// entry exists.
        /// </summary>
        private static readonly string[][] BiomeFloors = new[]
        {
            new[] { "wood_floor" },
            new[] { "stone_floor_2x2", "wood_floor" },
            new[] { "wood_floor" },
            new[] { "blackmarble_tile_floor_2x2", "stone_floor_2x2" },
            new[] { "Piece_grausten_floor_2x2", "stone_floor_2x2" },
            new[] { "stone_floor_2x2", "wood_floor" }
        };

        /// <summary>
        /// Roof preferences per biome kind. Slope reads the slope from the chosen piece's snap
        /// points, so a roof with a different pitch still chains correctly.
        /// </summary>
        private static readonly string[][] BiomeRoofs = new[]
        {
            new[] { "wood_roof_45" },
            new[] { "darkwood_roof_45", "wood_roof_45" },
            new[] { "wood_roof_45" },
            new[] { "darkwood_roof_45", "wood_roof_45" },
            new[] { "piece_grausten_roof_45", "darkwood_roof_45" },
            new[] { "darkwood_roof_45", "wood_roof_45" }
        };

        /// <summary>
        /// Gable preferences per biome kind. Gable reads its rise and run from the snap points, so
        /// any triangular wall end can be used.
        /// </summary>
        private static readonly string[][] BiomeGables = new[]
        {
            new[] { "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45" },
            new[] { "ashwood_wall_roof_45", "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45" }
        };

        /// <summary>
        /// Torch preferences per biome kind. Torch spawns whichever is chosen and gives it infinite
        /// fuel when it has a Fireplace.
        /// </summary>
        private static readonly string[][] BiomeTorches = new[]
        {
            new[] { "piece_groundtorch_green", "piece_groundtorch_wood" },
            new[] { "piece_brazierfloor01", "piece_groundtorch_wood" },
            new[] { "piece_groundtorch_wood" },
            new[] { "piece_groundtorch_mist", "piece_dvergr_lantern_pole", "piece_groundtorch_wood" },
            new[] { "piece_brazierfloor02", "piece_brazierfloor01" },
            new[] { "piece_groundtorch_blue", "piece_brazierfloor01" }
        };

        /// <summary>
        /// Ring preferences per biome kind, used by Ring, Tower and WallWithGate through RingPiece.
        /// Ring measures the piece width from its lowest snap points.
        /// </summary>
        private static readonly string[][] BiomeRings = new[]
        {
            new[] { "stone_wall_4x2" },
            new[] { "stone_wall_4x2" },
            new[] { "stake_wall", "wood_wall_log" },
            new[] { "piece_dvergr_stake_wall", "stake_wall" },
            new[] { "Piece_grausten_wall_4x2", "stone_wall_4x2" },
            new[] { "stone_wall_4x2" }
        };

        /// <summary>
        /// Post preferences for raised houses; Use and UseCulture fall back to PolePiece when
        /// neither exists.
        /// </summary>
        private static readonly string[] Stilts = { "wood_pole", "wood_pole2" };

        /// <summary>
        /// Parallel to SupplyCounts: SupplyCounts[i] is how many of SupplyItems[i] the starter
        /// chest holds, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] SupplyItems = { "Hammer", "Hoe", "Cultivator", "Torch", "Wood", "Stone" };
        private static readonly int[] SupplyCounts = { 1, 1, 1, 2, 20, 20 };

        /// <summary>
        /// Delegate bound through SafeAccess.Call to Container's parameterless Save. RestockLoaded
        /// calls it with a null check, so a missing binding only skips the save.
        /// </summary>
        private static readonly Action<Container> SaveContainerBox = SafeAccess.Call<Action<Container>>(
            typeof(Container), "Save", Type.EmptyTypes);

        // The biome every village kind may stand in, in the order the setting lists them.
        internal static readonly string[] BiomeChoices =
            {
                "Meadows",
                "Black Forest",
                "Plains",
                "Meadows and Black Forest",
                "Meadows, Black Forest and Plains"
            };

        /// <summary>
        /// Fallback villager names. NameFor and Dress both index this list with the absolute hash
        /// of the ZDO id modulo 12, so a villager keeps the same name on every machine.
        /// </summary>
        internal static readonly string[] Names =
            {
                "Brynjar", "Hallveig", "Ottar", "Thora", "Steinar", "Gunnhild",
                "Ketil", "Ragna", "Ulfar", "Ingibjorg", "Sverre", "Asdis"
            };

        /// <summary>
        /// Time of the last greeting per villager, used by ClientTick for the 18 second cooldown.
        /// ClientTick empties it once it holds more than 256 entries, and Reset empties it too.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Spoke = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Reusable buffer that ServerFar.Around fills in RestockFar; RestockFar clears it straight
        /// after each scan.
        /// </summary>
        private static readonly List<ZDO> SupplyNear = new List<ZDO>();
        /// <summary>
        /// Prefabs that Sketch drops from a blueprint sheet, so these two are never part of a drawn
        /// blueprint.
        /// </summary>
        private static readonly HashSet<string> Unsketched = new HashSet<string> { "piece_groundtorch_wood", "fire_pit" };

        /// <summary>
        /// One row per culture 0 to 4; UseCulture clamps the index into that range. RegisterStyles
        /// uses cultures 1 to 4, and culture 0 rows apply only if UseCulture is called with 0.
        /// </summary>
        private static readonly string[][] CultureWalls = new[]
        {
            new[] { "wood_wall_half" },
            new[] { "woodwall", "wood_wall_half" },
            new[] { "stone_wall_2x1", "wood_wall_half" },
            new[] { "wood_wall_half" },
            new[] { "woodwall", "wood_wall_half" }
        };

        private static readonly string[][] CultureFloors = new[]
        {
            new[] { "wood_floor" },
            new[] { "wood_floor" },
            new[] { "stone_floor_2x2", "wood_floor" },
            new[] { "wood_floor" },
            new[] { "wood_floor" }
        };

        /// <summary>
        /// Paired by position with CultureGables. UseCulture takes the first roof whose gable at
        /// the same position, or the last gable when that row is shorter, also exists, so roof and
        /// gable always come from the same pair.
        /// </summary>
        private static readonly string[][] CultureRoofs = new[]
        {
            new[] { "wood_roof_45" },
            new[] { "darkwood_roof_45", "wood_roof_45" },
            new[] { "wood_roof_45" },
            new[] { "wood_roof", "wood_roof_45" },
            new[] { "darkwood_roof_45", "wood_roof_45" }
        };

        private static readonly string[][] CultureGables = new[]
        {
            new[] { "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45", "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45" },
            new[] { "wood_wall_roof", "wood_wall_roof_45" },
            new[] { "wood_wall_roof_45", "wood_wall_roof_45" }
        };

        private static readonly string[][] CultureTorches = new[]
        {
            new[] { "piece_groundtorch_wood" },
            new[] { "piece_groundtorch_wood" },
            new[] { "piece_brazierfloor01", "piece_groundtorch_wood" },
            new[] { "piece_groundtorch_wood" },
            new[] { "piece_groundtorch", "piece_groundtorch_wood" }
        };

        private static readonly string[][] CultureRings = new[]
        {
            new[] { "stone_wall_4x2" },
            new[] { "stone_wall_4x2" },
            new[] { "stone_wall_4x2" },
            new[] { "stone_wall_4x2" },
            new[] { "stake_wall", "stone_wall_4x2" }
        };

        /// <summary>
        /// Extra torches for culture 1, in two pairs at x = ±4.4 and z = -12 and -14.5, beyond the
        /// square's fence line at z = -8.
        /// </summary>
        private static readonly Vector3[] LaneTorches =
            {
                new Vector3(-4.4f, 0f, -12f),
                new Vector3(4.4f, 0f, -12f),
                new Vector3(-4.4f, 0f, -14.5f),
                new Vector3(4.4f, 0f, -14.5f)
            };

        /// <summary>
        /// Stone pillars for culture 2, placed only in small layouts. CultureExtras turns each one
        /// by its x times 7 degrees, so the pillar at x = -16.5 gets a yaw of -115.5.
        /// </summary>
        private static readonly Vector3[] Cairns =
            {
                new Vector3(-16.5f, 0f, 1f),
                new Vector3(16.5f, 0f, 9f),
                new Vector3(-6.5f, 0f, 16.5f)
            };

        /// <summary>
        /// Poles for culture 3 in small layouts, a pair on each side at x = ±16.
        /// </summary>
        private static readonly Vector3[] Posts =
            {
                new Vector3(16f, 0f, -4f),
                new Vector3(16f, 0f, -6.5f),
                new Vector3(-16f, 0f, -4f),
                new Vector3(-16f, 0f, -6.5f)
            };

        /// <summary>
        /// Synced settings. On treats a null or false Enabled as off, and the places that read
        /// Villagers and Rarity clamp them to 0–8 and 0–200.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<string> Biome;
        internal static Synced<int> Rarity;
        internal static Synced<int> Villagers;
        internal static Synced<bool> TraderBuys;
        internal static Synced<int> RestockMinutes;
        internal static Synced<int> Purse;
        internal static Synced<bool> StandingPrices;
        internal static Synced<bool> NearTheStart;

        /// <summary>
        /// Makes Register run only once per session, even if the availability event fires again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Cached stable hash of VillagerPrefab; 0 means it has not been computed yet.
        /// </summary>
        private static int _villagerHash;
        /// <summary>
        /// Time.time values before which Upkeep, and ClientTick, return at once.
        /// </summary>
        private static float _nextCheck;
        private static float _nextTalk;
        /// <summary>
        /// Set after the leather clothes lookup has run, so Wear looks them up and warns only once.
        /// A hash of 0 below means that item was not found.
        /// </summary>
        private static bool _looked;
        private static int _chestHash;
        private static int _legsHash;

        internal const string LocationName = "MP_Village";
        internal const string StartLocationName = "MP_VillageStart";
        internal const string StartTriedKey = "MP_VillageStartTried";
        internal const float StartMinDistance = 250f;
        internal const float StartMaxDistance = 1200f;
        internal const float SiteRadius = 26f;
        private const float SiteDelta = 12f;
        internal const string SupplyKey = "MP_VillageSupply";
        /// <summary>
        /// Thirty minutes, so RestockSupplies tries at most once every 1800 seconds, apart from the
        /// 60 second retry in RestockFar.
        /// </summary>
        private const float SupplyMinutes = 30f;
        private const string SupplyChest = "piece_chest_wood";
        /// <summary>
        /// Next Time.time at which RestockSupplies may act.
        /// </summary>
        private static float _supplyAt;
        internal const string VillagerPrefab = "MP_Villager";
        internal const string TraderPrefab = "MP_VillageTrader";
        /// <summary>
        /// Side huts go at x = ±17.5, z = -2, beside the huts that Build places at x = ±9.
        /// </summary>
        private const float SideHutX = 17.5f;
        private const float SideHutZ = -2f;
        internal const string HomeKey = "MP_VillageHome";
        internal const string NameKey = "MP_VillagerName";
        internal const string DressedKey = "MP_VillagerDressed";

        /// <summary>
        /// Dress reapplies body and clothes only while a villager's stored DressedKey value is
        /// below this, so raising it re-dresses every villager once.
        /// </summary>
        private const int DressedNow = 2;

        // The villager will not chase anyone: he is brought back once he is this far from home.
        private const float LeashDistance = 22f;

        // How often the host tidies his position, and how often a player may be greeted.
        private const float CheckEvery = 4f;
        private const float TalkEvery = 18f;
        private const float TalkRange = 7f;

        private const string ChestItem = "ArmorLeatherChest";
        private const string LegsItem = "ArmorLeatherLegs";
        internal const string VillagerGroup = "CysaRaHearthguard";

        /// <summary>
        /// Reputation lost for each villager killed, passed as a negative award in KilledVillager.
        /// </summary>
        internal const int VillagerPenalty = 8;

        // Set while a blueprint is drawn: placed parts are written here instead of spawned.
        private static List<Blueprints.Part> Sketching;

        /// <summary>
        /// Door modes for Doorway: Closed keeps the whole front wall, Centred opens the middle, and
        /// Open drops every front panel.
        /// </summary>
        private const int Closed = 0;
        private const int Centred = 1;
        private const int Open = 2;
        private const string StoneWallPiece = "stone_wall_2x1";
        private const string StoneFloorPiece = "stone_floor_2x2";
        private const string PolePiece = "wood_pole2";
        private const string FencePiece = "wood_fence";
        /// <summary>
        /// Target height for a watchtower deck. Watchtower stacks poles until they reach at least
        /// this height.
        /// </summary>
        private const float WatchHeight = 4f;

        /// <summary>
        /// Returns the first non-empty option that PrefabManager can resolve, or the fallback if
        /// none can; the fallback itself is not checked. For example, a row of
        /// "blackmarble_tile_wall_2x2" then "stone_wall_2x1" yields the stone wall when the marble
        /// piece is absent, and "wood_wall_half" when both are absent.
        /// </summary>
        private static string Choose(string[] options, string fallback)
        {
            if (options != null)
            {
                foreach (string option in options)
                {
                    if (!string.IsNullOrEmpty(option) && PrefabManager.Instance.GetPrefab(option) != null)
                    {
                        return option;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Fills _style for a biome kind. Courses is about 2 m divided by the wall's snap height,
        /// clamped to 1–4: a 1 m wall gives 2, a 2 m wall gives 1, and 0.75 m gives round(2.67) =
        /// 3. No Yaws or Mirror are set, so HutYaw and Mirrored keep their defaults.
        /// </summary>
        private static void Use(int kind)
        {
            string wall = Choose(BiomeWalls[kind], "wood_wall_half");
            float tall = Tall(wall);
            _style = new Style
            {
                Wall = wall,
                Courses = Mathf.Clamp(Mathf.RoundToInt(2f / Mathf.Max(0.5f, tall)), 1, 4),
                Floor = Choose(BiomeFloors[kind], "wood_floor"),
                Roof = Choose(BiomeRoofs[kind], "wood_roof_45"),
                Gable = Choose(BiomeGables[kind], "wood_wall_roof_45"),
                Torch = Choose(BiomeTorches[kind], "piece_groundtorch_wood"),
                Ring = Choose(BiomeRings[kind], "stone_wall_4x2"),
                Pole = Choose(Stilts, PolePiece),
                Lift = VillageBiomeMath.Lifts[kind]
            };
        }

        /// <summary>
        /// Builds the six biome kinds in turn, each in its own try block, so one kind that throws
        /// is logged and skipped while the rest are still registered.
        /// </summary>
        private static void RegisterBiomes(LocationConfig far)
        {
            for (int kind = 0; kind < 6; kind++)
            {
                try
                {
                    RegisterBiome(kind, far);
                }
                catch (Exception e)
                {
                    _style = null;
                    Plugin.Log.LogWarning("Could not build " + VillageBiomeMath.Names[kind] + ", so that kind of village is left out this session. Everything else still works. " + e.Message);
                }
            }
        }

        /// <summary>
        /// Order matters: the palette is set first, then the levelled ground, Build with the third
        /// hut but without the base leveller, the kind's extras, the trader, and the folk. The
        /// trader is required: without it the container is destroyed and nothing is registered. The
        /// count only feeds the log line.
        /// </summary>
        private static void RegisterBiome(int kind, LocationConfig far)
        {
            string name = VillageBiomeMath.Names[kind];
            GameObject container = Container(kind);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for " + name + ", so that kind of village is left out this session.");
                return;
            }

            Use(kind);
            int count;
            try
            {
                count = BiomeGround(container, kind) ? 1 : 0;
                count += Build(container, true, false);
                count += Extras(container, kind);
                if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f)))
                {
                    UnityEngine.Object.Destroy(container);
                    return;
                }
                count++;
                // Villager count comes from the kind's size in VillageBiomeMath.Sizes and the
                // synced Villagers setting clamped to 0–8, with 0 when that setting is missing.
                count += TierFolk(container, VillageTierMath.Folk((VillageTier)VillageBiomeMath.Sizes[kind], Villagers != null ? Mathf.Clamp(Villagers.Value, 0, 8) : 0));
            }
            finally
            {
                // The palette is cleared before Settle and registration, so later builds start
                // from the defaults.
                _style = null;
            }

            Settle(container);

            // Placement rules come from the VillageBiomeMath tables for this kind, and the
            // quantity comes from VillageBiomes.Want.
            LocationConfig config = new LocationConfig
            {
                Biome = (Heightmap.Biome)VillageBiomeMath.Lands[kind],
                Quantity = VillageBiomes.Want(kind),
                MinDistance = VillageBiomeMath.MinDistances[kind],
                MaxDistance = VillageBiomeMath.MaxDistances[kind],
                MinDistanceFromSimilar = VillageBiomeMath.Apart[kind],
                ExteriorRadius = VillageBiomeMath.Radii[kind],
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = VillageBiomeMath.Deltas[kind],
                MinAltitude = VillageBiomeMath.Rises[kind],
                InForest = false,
                Group = name,
                IconAlways = false,
                IconPlaced = true
            };

            CustomLocation location = new CustomLocation(container, false, config);
            if (location.Location != null)
            {
                // Keeps the location from giving its pieces random damage when it spawns.
                location.Location.m_applyRandomDamage = false;
            }
            // The success message is logged only when ZoneManager accepts the location.
            if (ZoneManager.Instance.AddCustomLocation(location))
            {
                Plugin.Log.LogInfo("Built " + name + " from " + count + " pieces, villagers and trader included. Villages in every biome decides whether it is placed.");
            }
        }

        /// <summary>
        /// Maps a biome kind to its container name; anything outside 0–5 returns null, which
        /// RegisterBiome logs and skips.
        /// </summary>
        private static GameObject Container(int kind)
        {
            switch (kind)
            {
                case 0:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillageSwamp");
                case 1:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillageMountain");
                case 2:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillagePlains");
                case 3:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillageMistlands");
                case 4:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillageAshlands");
                case 5:
                    return ZoneManager.Instance.CreateLocationContainer("MP_VillageNorth");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Adds a TerrainModifier on a child 0.1 m below the root. It levels within
        /// LevelRadii[kind], smooths out to SmoothRadii[kind] and paints dirt over half the kind's
        /// exterior radius. Returns false when the component could not be added, so the caller
        /// counts it as 0 pieces.
        /// </summary>
        private static bool BiomeGround(GameObject parent, int kind)
        {
            GameObject holder = new GameObject("BiomeGround");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;

            TerrainModifier modifier = holder.AddComponent<TerrainModifier>();
            if (modifier == null)
            {
                return false;
            }
            modifier.m_playerModifiction = false;
            modifier.m_useTerrainCompiler = false;
            modifier.m_sortOrder = 0;
            modifier.m_levelOffset = 0f;
            modifier.m_level = true;
            modifier.m_levelRadius = VillageBiomeMath.LevelRadii[kind];
            modifier.m_square = false;
            modifier.m_smooth = true;
            modifier.m_smoothRadius = VillageBiomeMath.SmoothRadii[kind];
            modifier.m_smoothPower = 3f;
            modifier.m_paintCleared = true;
            modifier.m_paintHeightCheck = false;
            modifier.m_paintType = TerrainModifier.PaintType.Dirt;
            modifier.m_paintRadius = VillageBiomeMath.Radii[kind] * 0.5f;
            modifier.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Halls stand one course taller than huts, so with the default two courses a hall has
        /// three.
        /// </summary>
        private static int HallCourses => WallCourses + 1;

        /// <summary>
        /// Every kind gets the two side huts. Kind 1 adds a hall with a brazier; 2 a wide hall, a
        /// one-course ring and four watchtowers; 3 a ring and the outpost props; 4 a hall with a
        /// brazier, a two-course ring and stone towers; 5 a wide hall; kind 0 gets only the side
        /// huts.
        /// </summary>
        private static int Extras(GameObject parent, int kind)
        {
            int count = SideHuts(parent);
            switch (kind)
            {
                case 1:
                    count += Hall(parent, new Vector3(0f, 0f, 18f), 4, 2, true);
                    break;
                case 2:
                    count += Hall(parent, new Vector3(0f, 0f, 19.5f), 6, 3, false);
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 1);
                    count += Corners(parent, VillageBiomeMath.WallRadii[kind], false);
                    break;
                case 3:
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 1);
                    count += Outpost(parent);
                    break;
                case 4:
                    count += Hall(parent, new Vector3(0f, 0f, 19.5f), 4, 3, true);
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 2);
                    count += Corners(parent, VillageBiomeMath.WallRadii[kind], true);
                    break;
                case 5:
                    count += Hall(parent, new Vector3(0f, 0f, 19f), 6, 3, false);
                    break;
            }
            return count;
        }

        /// <summary>
        /// A mirrored pair at x = ±17.5, turned 90 and 270 degrees.
        /// </summary>
        private static int SideHuts(GameObject parent)
        {
            return Hut(parent, new Vector3(-SideHutX, 0f, SideHutZ), 90f)
                + Hut(parent, new Vector3(SideHutX, 0f, SideHutZ), 270f);
        }

        /// <summary>
        /// Stacks six post columns from the ground: four at the corners (±2, ±2) and two at (±2,
        /// 0), turned with the hut. The column height is ceil(lift / course - 0.01), at least 1.
        /// The small subtraction keeps an exact multiple, such as a 2 m lift on 1 m poles, at 2
        /// courses. A 2.5 m lift on 2 m poles gives ceil(1.24) = 2 courses.
        /// </summary>
        private static int Stilt(GameObject parent, Vector3 ground, Quaternion turn, float yaw, float lift)
        {
            string pole = _style != null ? _style.Pole : PolePiece;
            float course = Course(pole);
            int courses = Mathf.Max(1, Mathf.CeilToInt(lift / course - 0.01f));
            int count = 0;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Stack(parent, pole, ground + turn * new Vector3(2f * x, 0f, 2f * z), yaw, 0, courses, course);
                }
            }
            count += Stack(parent, pole, ground + turn * new Vector3(-2f, 0f, 0f), yaw, 0, courses, course);
            count += Stack(parent, pole, ground + turn * new Vector3(2f, 0f, 0f), yaw, 0, courses, course);
            return count;
        }

        /// <summary>
        /// A hall is a House of halfX by halfZ with a centred door, taking its height from
        /// HallCourses. Offsets here are not rotated, because halls are always built at yaw 0. The
        /// throne sits 0.9 m inside the back wall. Benches appear only when halfX is 4 or more:
        /// with halfX 6 they stand at x = ±4.4. Torches stand just outside the front corners.
        /// </summary>
        private static int Hall(GameObject parent, Vector3 centre, int halfX, int halfZ, bool brazier)
        {
            Quaternion upright = Quaternion.identity;
            int count = House(parent, centre, 0f, halfX, halfZ, WallPiece, HallCourses, FloorPiece, Centred);
            if (brazier)
            {
                count += Place(parent, "piece_brazierfloor01", centre, upright) ? 1 : 0;
            }
            else
            {
                count += Hearth(parent, centre) ? 1 : 0;
            }
            count += Place(parent, "piece_throne01", centre + new Vector3(0f, 0f, halfZ - 0.9f), Quaternion.Euler(0f, 180f, 0f)) ? 1 : 0;
            if (halfX >= 4)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    count += Place(parent, "piece_bench01", centre + new Vector3(side * (halfX - 1.6f), 0f, 0f), Quaternion.Euler(0f, side < 0 ? 90f : 270f, 0f)) ? 1 : 0;
                }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                count += Torch(parent, centre + new Vector3(side * (halfX + 0.8f), 0f, -halfZ - 0.8f)) ? 1 : 0;
            }
            return count;
        }

        /// <summary>
        /// Puts a structure on each diagonal at the ring radius: the offset is radius times cos
        /// 45°, so a radius of 20 gives (±14.14, ±14.14). The yaw is atan2(x, z), so the structure
        /// at (14.14, 14.14) gets 45° and its local +z points away from the centre.
        /// </summary>
        private static int Corners(GameObject parent, float radius, bool towers)
        {
            int count = 0;
            float offset = radius * 0.70710677f;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 at = new Vector3(x * offset, 0f, z * offset);
                    float yaw = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg;
                    count += towers ? Tower(parent, at, yaw) : Watchtower(parent, at, yaw);
                }
            }
            return count;
        }

        /// <summary>
        /// The demister is placed only when one of its two prefabs exists. Every other prop goes
        /// through Prop, so a missing dvergr prop falls back to an ordinary piece or is left out.
        /// </summary>
        private static int Outpost(GameObject parent)
        {
            int count = 0;
            string demister = Choose(new[] { "dverger_demister_large", "dverger_demister" }, null);
            if (demister != null)
            {
                count += Place(parent, demister, new Vector3(0f, 0f, 17f), Quaternion.identity) ? 1 : 0;
            }
            count += Prop(parent, new[] { "dvergrprops_banner", "piece_banner05" }, new Vector3(-4f, 0f, 17.5f), 180f);
            count += Prop(parent, new[] { "dvergrprops_banner", "piece_banner05" }, new Vector3(4f, 0f, 17.5f), 180f);
            count += Prop(parent, new[] { "dvergrprops_lantern_standing", "piece_groundtorch_mist" }, new Vector3(-5f, 0f, -17f), 0f);
            count += Prop(parent, new[] { "dvergrprops_lantern_standing", "piece_groundtorch_mist" }, new Vector3(5f, 0f, -17f), 0f);
            count += Prop(parent, new[] { "dvergrprops_crate", SupplyChest }, new Vector3(16.5f, 0f, 6f), 90f);
            count += Prop(parent, new[] { "dvergrprops_barrel", "piece_chest_barrel" }, new Vector3(-16.5f, 0f, 7f), 0f);
            count += Prop(parent, new[] { "dvergrprops_crate_long", "dvergrprops_crate" }, new Vector3(-12f, 0f, 16f), 30f);
            return count;
        }

        /// <summary>
        /// Passing a null fallback to Choose means nothing is placed when none of the options
        /// exist. Returns 1 for a placed prop, else 0.
        /// </summary>
        private static int Prop(GameObject parent, string[] options, Vector3 at, float yaw)
        {
            string prefabName = Choose(options, null);
            if (prefabName == null || !Place(parent, prefabName, at, Quaternion.Euler(0f, yaw, 0f)))
            {
                return 0;
            }
            return 1;
        }

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Register guards itself with _registered, so this subscription alone decides when
        /// villages are built.
        /// </summary>
        internal static void Init()
        {
            ZoneManager.OnVanillaLocationsAvailable += Register;
        }

        /// <summary>
        /// Clears the greeting timers and history and resets VillageTrade. _registered and the
        /// supply timer are kept.
        /// </summary>
        internal static void Reset()
        {
            _nextCheck = 0f;
            _nextTalk = 0f;
            Spoke.Clear();
            VillageTrade.Reset();
        }

        /// <summary>
        /// Uses the name stored on the ZDO when there is one; otherwise it picks from Names with
        /// the same hash Dress uses, so the label matches before Dress has saved it. A null ZDO
        /// gets the generic localised word.
        /// </summary>
        internal static string NameFor(ZDO zdo)
        {
            if (zdo == null)
            {
                return Loc.T("village_villager");
            }
            string name = zdo.GetString(NameKey, "");
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return Names[Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % Names.Length];
        }

        /// <summary>
        /// Returns 0, a neutral standing, whenever standing prices are off or not yet synced;
        /// otherwise it returns the player's Fame reputation.
        /// </summary>
        internal static int Standing(string playerId)
        {
            if (StandingPrices == null || !StandingPrices.Value)
            {
                return 0;
            }
            return Fame.Reputation(playerId);
        }

        /// <summary>
        /// Bands: -50 or lower is 0, -49 to -1 is 1, 0 to 24 is 2, 25 to 59 is 3, and 60 or more is
        /// 4. For example, a standing of 30 gives tier 3.
        /// </summary>
        internal static int StandingTier(int standing)
        {
            if (standing <= -50)
            {
                return 0;
            }
            if (standing < 0)
            {
                return 1;
            }
            if (standing < 25)
            {
                return 2;
            }
            if (standing < 60)
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// Tier 2 and any value outside 0–4 fall through to the stranger word.
        /// </summary>
        internal static string StandingWord(int tier)
        {
            switch (tier)
            {
                case 0:
                    return Loc.T("village_standing_barred");
                case 1:
                    return Loc.T("village_standing_wary");
                case 3:
                    return Loc.T("village_standing_welcome");
                case 4:
                    return Loc.T("village_standing_kin");
                default:
                    return Loc.T("village_standing_stranger");
            }
        }

        /// <summary>
        /// Tiers 0 and 1 are "wary", 2 is "plain", 3 and up is "kin". TalkMood joins the result
        /// into the key "village_talk_&lt;mood&gt;_&lt;n&gt;".
        /// </summary>
        internal static string Mood(int tier)
        {
            if (tier <= 1)
            {
                return "wary";
            }
            if (tier >= 3)
            {
                return "kin";
            }
            return "plain";
        }

        /// <summary>
        /// Computed on first use and cached, so prefab checks on every tick compare integers only.
        /// </summary>
        internal static int VillagerHash
        {
            get
            {
                if (_villagerHash == 0)
                {
                    _villagerHash = VillagerPrefab.GetStableHashCode();
                }
                return _villagerHash;
            }
        }

        /// <summary>
        /// Identifies a villager by the prefab hash on its ZDO, not by its group, so a character
        /// without a valid net view is never counted.
        /// </summary>
        internal static bool IsVillager(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetPrefab() == VillagerHash;
        }

        /// <summary>
        /// Acts only while villages are on and the prefab name matches exactly. Reputation is read
        /// before and after the award, so the log can say whether it moved. Factions.VillagerSlain
        /// runs when the value dropped, or when it is at or below -100 even though nothing changed.
        /// </summary>
        internal static void KilledVillager(ZDOID attacker, string playerId, string prefab)
        {
            if (!On || !string.Equals(prefab, VillagerPrefab, StringComparison.Ordinal))
            {
                return;
            }
            int before = Fame.Reputation(playerId);
            Fame.AwardReputation(playerId, -VillagerPenalty, 2);
            int after = Fame.Reputation(playerId);
            Plugin.Log.LogWarning("A villager of " + Loc.T("village_name") + " was killed. That player's Hearthguard reputation went from " + before + " to " + after
                + (before == after ? ", unchanged because faction fame is off or it is already at the floor." : ". The killer is told now and every standing is sent out again."));
            if (after < before || after <= -100)
            {
                Factions.VillagerSlain(attacker, playerId);
            }
        }

        /// <summary>
        /// Builds and registers the base village, then the near-start, tier, biome and style
        /// variants, which all reuse its config as "far". An early return here, such as a missing
        /// container or trader, also skips every later registration.
        /// </summary>
        private static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            GameObject container = ZoneManager.Instance.CreateLocationContainer(LocationName);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for the village, so no village is registered this session.");
                return;
            }

            int count = Build(container, true, true);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f)))
            {
                Plugin.Log.LogWarning("The village trader prefab is missing, so the village is left out of this world.");
                UnityEngine.Object.Destroy(container);
                return;
            }
            count++;
            count += Folk(container);
            Settle(container);

            LocationConfig config = new LocationConfig
            {
                Biome = BiomeOf(Biome != null ? Biome.Value : BiomeChoices[0]),
                Quantity = Mathf.Clamp(Rarity != null ? Rarity.Value : 0, 0, 200),
                MinDistance = 500f,
                MaxDistance = 9000f,
                MinDistanceFromSimilar = VillageTierMath.Apart[VillageTierMath.Index(VillageTier.Village)],
                ExteriorRadius = SiteRadius,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = SiteDelta,
                MinAltitude = 7f,
                InForest = false,
                Group = LocationName,
                IconAlways = false,
                IconPlaced = true
            };

            CustomLocation location = new CustomLocation(container, false, config);
            if (location.Location != null)
            {
                location.Location.m_applyRandomDamage = false;
            }
            if (ZoneManager.Instance.AddCustomLocation(location))
            {
                Plugin.Log.LogInfo("Built " + Loc.T("village_name") + " from " + count + " pieces, villagers and trader included.");
            }

            // Remember runs before RegisterTiers so the tier locations can read the chosen biome
            // through VillageTiers.BiomeOf.
            RegisterNearStart(config);
            VillageTiers.Remember(config.Biome);
            RegisterTiers(config);
            RegisterBiomes(config);
            RegisterStyles(config);
        }

        /// <summary>
        /// The same build as the base village plus the supply chest. It is placed once in the
        /// Meadows, between 250 and 1200 m from the centre, with priority and centre-first
        /// placement and its icon always shown. Radius, terrain delta and altitude are copied from
        /// "far"; the piece counts are not used.
        /// </summary>
        private static void RegisterNearStart(LocationConfig far)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(StartLocationName);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for the first village, so only the far ones are placed.");
                return;
            }

            Build(container, true, true);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f)))
            {
                UnityEngine.Object.Destroy(container);
                return;
            }
            Folk(container);
            Supplies(container);
            Settle(container);

            LocationConfig config = new LocationConfig
            {
                Biome = Heightmap.Biome.Meadows,
                Quantity = 1,
                Priotized = true,
                CenterFirst = true,
                MinDistance = StartMinDistance,
                MaxDistance = StartMaxDistance,
                MinDistanceFromSimilar = 0f,
                ExteriorRadius = far.ExteriorRadius,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = far.MinTerrainDelta,
                MaxTerrainDelta = far.MaxTerrainDelta,
                MinAltitude = far.MinAltitude,
                InForest = false,
                Group = StartLocationName,
                IconAlways = true,
                IconPlaced = true
            };

            CustomLocation location = new CustomLocation(container, false, config);
            if (location.Location != null)
            {
                location.Location.m_applyRandomDamage = false;
            }
            if (ZoneManager.Instance.AddCustomLocation(location))
            {
                Plugin.Log.LogInfo("A first " + Loc.T("village_name") + " is ready to land in the meadows between " + Mathf.RoundToInt(StartMinDistance)
                    + " and " + Mathf.RoundToInt(StartMaxDistance) + " metres from the start. Village near the start decides whether it is placed.");
            }
        }

        /// <summary>
        /// Maps a BiomeChoices entry to biome flags. The combined entries merge several biomes
        /// through ZoneManager.AnyBiomeOf, and any string not listed becomes Meadows.
        /// </summary>
        private static Heightmap.Biome BiomeOf(string choice)
        {
            switch (choice)
            {
                case "Black Forest":
                    return Heightmap.Biome.BlackForest;
                case "Plains":
                    return Heightmap.Biome.Plains;
                case "Meadows and Black Forest":
                    return ZoneManager.AnyBiomeOf(new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest });
                case "Meadows, Black Forest and Plains":
                    return ZoneManager.AnyBiomeOf(new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains });
                default:
                    return Heightmap.Biome.Meadows;
            }
        }

        /// <summary>
        /// The shared core of every village: an optional leveller, huts at (±9, 0, -4), an optional
        /// third hut at (-9, 0, 9), the square, and a lore stone beside the trader spot. Without a
        /// culture palette the huts are turned 0, 180 and 90 degrees.
        /// </summary>
        private static int Build(GameObject parent, bool thirdHut = true, bool ground = true)
        {
            int count = ground && Ground(parent) ? 1 : 0;
            count += Hut(parent, new Vector3(-9f, 0f, -4f), HutYaw(0, 0f));
            count += Hut(parent, new Vector3(9f, 0f, -4f), HutYaw(1, 180f));
            if (thirdHut)
            {
                count += Hut(parent, new Vector3(-9f, 0f, 9f), HutYaw(2, 90f));
            }
            count += Square(parent);
            count += VillageTalk.LoreStone(parent, new Vector3(-1.9f, 0f, 9.6f), 180f) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// Same leveller as BiomeGround, but with the Village tier's radii and a fixed 13 m dirt
        /// paint; unlike the tier and biome versions it logs when it fails.
        /// </summary>
        private static bool Ground(GameObject parent)
        {
            GameObject holder = new GameObject("MP_VillageGround");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;

            TerrainModifier modifier = holder.AddComponent<TerrainModifier>();
            if (modifier == null)
            {
                Plugin.Log.LogWarning("Could not add a terrain leveller to the village, so it may sit on uneven ground.");
                return false;
            }
            modifier.m_playerModifiction = false;
            modifier.m_useTerrainCompiler = false;
            modifier.m_sortOrder = 0;
            modifier.m_levelOffset = 0f;
            modifier.m_level = true;
            modifier.m_levelRadius = VillageTierMath.LevelRadii[VillageTierMath.Index(VillageTier.Village)];
            modifier.m_square = false;
            modifier.m_smooth = true;
            modifier.m_smoothRadius = VillageTierMath.SmoothRadii[VillageTierMath.Index(VillageTier.Village)];
            modifier.m_smoothPower = 3f;
            modifier.m_paintCleared = true;
            modifier.m_paintHeightCheck = false;
            modifier.m_paintType = TerrainModifier.PaintType.Dirt;
            modifier.m_paintRadius = 13f;
            modifier.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Runs once all pieces are in place and walks inactive children too. It turns off the
        /// no-support-wear and no-roof-wear flags and marks every WearNTear piece as a support.
        /// </summary>
        private static void Settle(GameObject parent)
        {
            foreach (WearNTear piece in parent.GetComponentsInChildren<WearNTear>(true))
            {
                if (piece == null)
                {
                    continue;
                }
                piece.m_noSupportWear = false;
                piece.m_noRoofWear = false;
                piece.m_supports = true;
            }
        }

        /// <summary>
        /// Collects the local positions of direct children tagged "snappoint", skipping those that
        /// carry AddedSnapPoint, so only the prefab's own points shape the layout. A null prefab
        /// gives an empty list, which the callers treat as having no geometry.
        /// </summary>
        internal static List<Vector3> Snaps(GameObject prefab)
        {
            List<Vector3> marks = new List<Vector3>();
            if (prefab == null)
            {
                return marks;
            }
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child != null && child.CompareTag("snappoint") && child.GetComponent<AddedSnapPoint>() == null)
                {
                    marks.Add(child.localPosition);
                }
            }
            return marks;
        }

        /// <summary>
        /// Returns 0 for an empty list, so an empty set of marks reads as a flat piece at its
        /// origin.
        /// </summary>
        private static float Lowest(List<Vector3> marks)
        {
            if (marks.Count == 0)
            {
                return 0f;
            }
            float lowest = marks[0].y;
            foreach (Vector3 mark in marks)
            {
                lowest = Mathf.Min(lowest, mark.y);
            }
            return lowest;
        }

        /// <summary>
        /// Returns 0 for an empty list, mirroring Lowest.
        /// </summary>
        private static float Highest(List<Vector3> marks)
        {
            if (marks.Count == 0)
            {
                return 0f;
            }
            float highest = marks[0].y;
            foreach (Vector3 mark in marks)
            {
                highest = Mathf.Max(highest, mark.y);
            }
            return highest;
        }

        /// <summary>
        /// Averages every mark within 0.05 m of the lowest or highest level. For example, bottom
        /// marks at (-1, 0, 0) and (1, 0, 0) give (0, 0, 0), the middle of the bottom edge. An
        /// empty list gives zero.
        /// </summary>
        internal static Vector3 Edge(List<Vector3> marks, bool lowest)
        {
            float level = lowest ? Lowest(marks) : Highest(marks);
            Vector3 sum = Vector3.zero;
            int found = 0;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - level) < 0.05f)
                {
                    sum += mark;
                    found++;
                }
            }
            return found != 0 ? sum / found : Vector3.zero;
        }

        /// <summary>
        /// Plain mean of all marks, which Flat uses as the piece's centre.
        /// </summary>
        private static Vector3 Middle(List<Vector3> marks)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 mark in marks)
            {
                sum += mark;
            }
            return marks.Count != 0 ? sum / marks.Count : Vector3.zero;
        }

        /// <summary>
        /// Finds the longest horizontal span between any two marks and returns the yaw that turns
        /// local +x onto it. Spans shorter than 0.1 m return 0. The sign is flipped so x points
        /// positive, or z when x is near 0, which keeps the result in (-90, 90]. A span of (2, 0,
        /// 0) gives 0, and (0, 0, 2) gives atan2(-2, 0) = -90.
        /// </summary>
        internal static float Bearing(List<Vector3> marks)
        {
            Vector3 longest = Vector3.zero;
            float length = 0f;
            for (int i = 0; i < marks.Count; i++)
            {
                for (int j = i + 1; j < marks.Count; j++)
                {
                    Vector3 span = new Vector3(marks[j].x - marks[i].x, 0f, marks[j].z - marks[i].z);
                    if (span.magnitude > length)
                    {
                        length = span.magnitude;
                        longest = span;
                    }
                }
            }
            if (length < 0.1f)
            {
                return 0f;
            }
            if (longest.x < -0.001f || (Mathf.Abs(longest.x) <= 0.001f && longest.z < 0f))
            {
                longest = -longest;
            }
            return Mathf.Atan2(-longest.z, longest.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Vertical extent of a prefab's snap points, used as its course height. It is 2 when the
        /// prefab has no marks or when the extent is under 0.5 m; marks at y = 0 and y = 1 give 1.
        /// </summary>
        private static float Tall(string prefabName)
        {
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(prefabName));
            if (marks.Count == 0)
            {
                return 2f;
            }
            float tall = Highest(marks) - Lowest(marks);
            return tall < 0.5f ? 2f : tall;
        }

        /// <summary>
        /// Moves the piece so the mean of its snap points lands on "at". At yaw 0, a middle of (1,
        /// 0, 1) places the root at at - (1, 0, 1).
        /// </summary>
        private static bool Flat(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village; that part is left out.");
                return false;
            }
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            return Place(parent, prefabName, at - turn * Middle(Snaps(prefab)), turn);
        }

        /// <summary>
        /// Turns the piece by yaw minus its own Bearing, so its longest span lies along the yaw's x
        /// direction whatever axis the prefab uses. It then shifts the piece so the middle of its
        /// bottom edge lands on "at".
        /// </summary>
        private static bool Upright(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village; that part is left out.");
                return false;
            }
            List<Vector3> marks = Snaps(prefab);
            Quaternion turn = Quaternion.Euler(0f, yaw - Bearing(marks), 0f);
            return Place(parent, prefabName, at - turn * Edge(marks, true), turn);
        }

        /// <summary>
        /// Chains roof pieces upward from the eave. Each step advances along heading by the piece's
        /// horizontal run and rises by its height, with at most 4 pieces and a stop at the first
        /// failure. If a piece had a 2 m run, a reach of 2 would place one piece and a reach of 4
        /// two. The 0.05 m slack stops a float remainder from adding an extra piece.
        /// </summary>
        private static int Slope(GameObject parent, string prefabName, Vector3 eave, Vector3 heading, float reach)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village, so its huts keep an open top.");
                return 0;
            }
            List<Vector3> marks = Snaps(prefab);
            Vector3 low = Edge(marks, true);
            Vector3 rise = Edge(marks, false) - low;
            Vector3 run = new Vector3(rise.x, 0f, rise.z);
            if (run.magnitude < 0.1f || rise.y < 0.1f)
            {
                Plugin.Log.LogWarning("The roof piece '" + prefabName + "' has no slope to read, so the village huts keep an open top.");
                return 0;
            }
            // Turns the piece so its low-to-high run points along heading, making the slope climb
            // from the eave toward the ridge.
            Quaternion turn = Quaternion.Euler(0f, Vector3.SignedAngle(run.normalized, heading, Vector3.up), 0f);
            Vector3 at = eave;
            float covered = 0f;
            int placed = 0;
            while (covered + 0.05f < reach && placed < 4)
            {
                if (!Place(parent, prefabName, at - turn * low, turn))
                {
                    break;
                }
                placed++;
                covered += run.magnitude;
                at += heading * run.magnitude + Vector3.up * rise.y;
            }
            return placed;
        }

        private static string GablePiece => _style == null ? "wood_wall_roof_45" : _style.Gable;

        /// <summary>
        /// Among the lowest snap points, picks the one horizontally farthest from the apex. Low
        /// marks at (0, 0, 0) and (2, 0, 0) with an apex at (0, 2, 0) give (2, 0, 0), the outer
        /// foot of the triangle.
        /// </summary>
        private static Vector3 Foot(List<Vector3> marks, Vector3 apex)
        {
            float lowest = Lowest(marks);
            Vector3 foot = Vector3.zero;
            float farthest = -1f;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - lowest) >= 0.05f)
                {
                    continue;
                }
                float distance = new Vector3(mark.x - apex.x, 0f, mark.z - apex.z).magnitude;
                if (distance > farthest)
                {
                    farthest = distance;
                    foot = mark;
                }
            }
            return foot;
        }

        /// <summary>
        /// Turns the gable so its foot-to-apex run follows heading, matching the roof chain that
        /// starts at the same eave. It then puts the foot on that eave. Returns false, with a
        /// warning, when the piece is missing or has no slope.
        /// </summary>
        private static bool Gable(GameObject parent, Vector3 eave, Vector3 heading)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(GablePiece);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + GablePiece + "' for the village, so its huts keep open gable ends.");
                return false;
            }
            List<Vector3> marks = Snaps(prefab);
            Vector3 apex = Edge(marks, false);
            Vector3 foot = Foot(marks, apex);
            Vector3 run = new Vector3(apex.x - foot.x, 0f, apex.z - foot.z);
            if (run.magnitude < 0.1f || apex.y - foot.y < 0.1f)
            {
                Plugin.Log.LogWarning("The gable piece '" + GablePiece + "' has no slope to read, so the village huts keep open gable ends.");
                return false;
            }
            Quaternion turn = Quaternion.Euler(0f, Vector3.SignedAngle(run.normalized, heading, Vector3.up), 0f);
            return Place(parent, GablePiece, eave - turn * foot, turn);
        }

        private static string WallPiece => _style == null ? "wood_wall_half" : _style.Wall;

        private static int WallCourses => _style == null ? 2 : _style.Courses;

        /// <summary>
        /// Eave height for hut roofs: course height times WallCourses, so two 1 m courses give 2 m.
        /// </summary>
        private static float WallHeight()
        {
            float course = Tall(WallPiece);
            if (course < 0.5f)
            {
                course = 1f;
            }
            return course * WallCourses;
        }

        /// <summary>
        /// Stacks WallCourses panels at heights i * course, each placed with Upright.
        /// </summary>
        private static int Wall(GameObject parent, Vector3 at, float yaw)
        {
            float course = Tall(WallPiece);
            if (course < 0.5f)
            {
                course = 1f;
            }
            int count = 0;
            for (int i = 0; i < WallCourses; i++)
            {
                count += Upright(parent, WallPiece, at + new Vector3(0f, i * course, 0f), yaw) ? 1 : 0;
            }
            return count;
        }

        /// <summary>
        /// A 4 by 4 m hut whose floor, walls and roof are raised by the palette's Lift, while the
        /// stilts and torch stay on the ground. The front wall at local z = -2 gets only its x = -1
        /// panel, so the x = +1 panel is the doorway. With a null parent it works only while
        /// Sketching is set, because Instantiate then returns before touching the parent.
        /// </summary>
        internal static int Hut(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float lift = _style != null ? _style.Lift : 0f;
            Vector3 ground = centre;
            centre += Vector3.up * lift;
            int count = 0;
            // Lifts under 0.05 m count as ground-level houses and get no stilts.
            if (lift > 0.05f)
            {
                count += Stilt(parent, ground, turn, yaw, lift);
            }

            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Flat(parent, FloorPiece, centre + turn * new Vector3(x, 0f, z), yaw) ? 1 : 0;
                }
            }

            for (int side = -1; side <= 1; side += 2)
            {
                count += Wall(parent, centre + turn * new Vector3(side, 0f, 2f), yaw);
                count += Wall(parent, centre + turn * new Vector3(2f, 0f, side), yaw + 90f);
                count += Wall(parent, centre + turn * new Vector3(-2f, 0f, side), yaw + 90f);
            }
            count += Wall(parent, centre + turn * new Vector3(-1f, 0f, -2f), yaw);

            float height = WallHeight();
            Vector3 forward = turn * Vector3.forward;
            Vector3 back = turn * Vector3.back;
            // Four roof chains start at the two long walls and climb 2 m toward the middle, one
            // for each half of the hut's width.
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(-1f, height, -2f), forward, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(1f, height, -2f), forward, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(-1f, height, 2f), back, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(1f, height, 2f), back, 2f);
            // Each gable starts at a corner and points the same way as the roof chain at that
            // wall, so the two halves of each end meet under the ridge.
            count += Gable(parent, centre + turn * new Vector3(2f, height, -2f), forward) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(2f, height, 2f), back) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(-2f, height, -2f), forward) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(-2f, height, 2f), back) ? 1 : 0;

            count += Torch(parent, ground + turn * new Vector3(3.2f, 0f, -3.2f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// The hearth sits at the origin, with benches at x = ±2.4 turned toward it and the
        /// workbench and maypole at (±4.5, 4.5). Four fence pieces at z = -8 leave a gap between x
        /// = -4 and 4, and two torches flank the trader spot at (0, 7.5).
        /// </summary>
        private static int Square(GameObject parent)
        {
            int count = 0;
            count += Hearth(parent, Vector3.zero) ? 1 : 0;
            count += Place(parent, "piece_bench01", new Vector3(-2.4f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f)) ? 1 : 0;
            count += Place(parent, "piece_bench01", new Vector3(2.4f, 0f, 0f), Quaternion.Euler(0f, 270f, 0f)) ? 1 : 0;
            count += Place(parent, "piece_workbench", new Vector3(4.5f, 0f, 4.5f), Quaternion.identity) ? 1 : 0;
            count += Place(parent, "piece_maypole", new Vector3(-4.5f, 0f, 4.5f), Quaternion.identity) ? 1 : 0;
            count += Upright(parent, FencePiece, new Vector3(-6f, 0f, -8f), 0f) ? 1 : 0;
            count += Upright(parent, FencePiece, new Vector3(-4f, 0f, -8f), 0f) ? 1 : 0;
            count += Upright(parent, FencePiece, new Vector3(4f, 0f, -8f), 0f) ? 1 : 0;
            count += Upright(parent, FencePiece, new Vector3(6f, 0f, -8f), 0f) ? 1 : 0;
            count += Torch(parent, new Vector3(-3.2f, 0f, 7.5f)) ? 1 : 0;
            count += Torch(parent, new Vector3(3.2f, 0f, 7.5f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// Places up to 8 villagers evenly on a 5 m circle, each turned angle + 180 so it faces the
        /// centre. With 4 wanted they stand at (0, 0, 5), (5, 0, 0), (0, 0, -5) and (-5, 0, 0).
        /// </summary>
        private static int Folk(GameObject parent)
        {
            int wanted = Mathf.Clamp(Villagers != null ? Villagers.Value : 0, 0, 8);
            int placed = 0;
            for (int i = 0; i < wanted; i++)
            {
                float angle = 360f / Mathf.Max(1, wanted) * i;
                Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 5f);
                if (Place(parent, VillagerPrefab, at, Quaternion.Euler(0f, angle + 180f, 0f)))
                {
                    placed++;
                }
            }
            return placed;
        }

        /// <summary>
        /// The fire pit gets infinite fuel and starts full, so it never goes out. While sketching,
        /// Instantiate returns null, so this reports false; the pit is in Unsketched anyway.
        /// </summary>
        private static bool Hearth(GameObject parent, Vector3 localPosition)
        {
            GameObject fire = Instantiate(parent, "fire_pit", localPosition, Quaternion.identity);
            if (fire == null)
            {
                return false;
            }
            Fireplace fireplace = fire.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                fireplace.m_infiniteFuel = true;
                fireplace.m_startFuel = fireplace.m_maxFuel;
            }
            return true;
        }

        /// <summary>
        /// Uses the palette's torch, or the wood ground torch without one, and fuels it like
        /// Hearth.
        /// </summary>
        private static bool Torch(GameObject parent, Vector3 localPosition)
        {
            GameObject torch = Instantiate(parent, _style != null ? _style.Torch : "piece_groundtorch_wood", localPosition, Quaternion.identity);
            if (torch == null)
            {
                return false;
            }
            Fireplace fireplace = torch.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                fireplace.m_infiniteFuel = true;
                fireplace.m_startFuel = fireplace.m_maxFuel;
            }
            return true;
        }

        /// <summary>
        /// Server only. The timer is pushed forward before the feature checks, so even while the
        /// feature is off this runs at most once every 30 minutes. It needs the first village's
        /// position from VillageMarker. It tops up a loaded chest first and falls back to editing
        /// the saved record when none is loaded.
        /// </summary>
        internal static void RestockSupplies()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _supplyAt)
            {
                return;
            }
            _supplyAt = Time.time + SupplyMinutes * 60f;
            if (!On || NearTheStart == null || !NearTheStart.Value)
            {
                return;
            }
            if (!VillageMarker.Known && !VillageMarker.Locate())
            {
                return;
            }
            if (RestockLoaded(VillageMarker.Where))
            {
                return;
            }
            RestockFar(VillageMarker.Where);
        }

        /// <summary>
        /// Edits the chest's saved data without loading it, so the starter gear can be refilled
        /// while nobody is near.
        /// </summary>
        private static void RestockFar(Vector3 where)
        {
            try
            {
                int chestHash = SupplyChest.GetStableHashCode();
                ServerFar.Around(where, 9f, SupplyNear);
                ZDO chest = null;
                foreach (ZDO zdo in SupplyNear)
                {
                    // Takes only a chest of the supply type with no creator, so a chest a player
                    // built is ignored. The horizontal distance is checked again against 9 m.
                    if (zdo.GetPrefab() == chestHash && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L && Utils.DistanceXZ(zdo.GetPosition(), where) <= 9f)
                    {
                        chest = zdo;
                        break;
                    }
                }
                SupplyNear.Clear();
                // Leaves a chest alone when it is loaded in the scene, which RestockLoaded covers.
                // It also leaves it alone when its default items have not been added yet, because
                // the chest fills itself when it first loads.
                if (chest == null || (ZNetScene.instance != null && ZNetScene.instance.FindInstance(chest) != null) || !chest.GetBool(ZDOVars.s_addedDefaultItems, false))
                {
                    return;
                }

                long owner = chest.GetOwner();
                // When the chest is open or owned by another connected peer, this tries again in
                // 60 seconds instead of waiting the full 30 minutes.
                if (chest.GetInt(ZDOVars.s_inUse, 0) == 1 || (owner != 0L && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null))
                {
                    _supplyAt = Time.time + 60f;
                    return;
                }

                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(chestHash) : null;
                Container box = prefab != null ? prefab.GetComponent<Container>() : null;
                if (box == null)
                {
                    return;
                }

                // The inventory is rebuilt with the prefab's name and size before loading the
                // saved bytes; a chest with no saved items starts empty.
                Inventory hold = new Inventory(box.m_name, null, box.m_width, box.m_height);
                byte[] items = chest.GetByteArray(ZDOVars.s_items, null);
                if (items != null)
                {
                    hold.Load(new ZPackage(items));
                }
                int added = TopUp(hold);
                if (added == 0)
                {
                    return;
                }

                // Takes ownership before writing, so the new item bytes are stored under this
                // server's session.
                chest.SetOwner(ZDOMan.GetSessionID());
                ZPackage package = new ZPackage();
                hold.Save(package);
                chest.Set(ZDOVars.s_items, package.GetArray());
                Plugin.Log.LogInfo("The first village's supply chest was topped back up with " + added + " kind(s) of starter gear while nobody was near it.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The first village's supply chest could not be topped up from the world's records: " + e.Message);
            }
        }

        /// <summary>
        /// For each supply item, counts what is already there by shared name and adds only the
        /// shortfall. For example, 5 Wood held out of 20 adds a stack of 15. It returns the number
        /// of item kinds added, not units, and skips any item ObjectDB cannot resolve.
        /// </summary>
        private static int TopUp(Inventory hold)
        {
            int added = 0;
            for (int i = 0; i < SupplyItems.Length; i++)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(SupplyItems[i]) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared == null)
                {
                    continue;
                }
                int have = hold.CountItems(drop.m_itemData.m_shared.m_name, -1, false);
                if (have >= SupplyCounts[i])
                {
                    continue;
                }
                // Clones the prefab's item data so the added stack never changes the shared prefab
                // instance.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Max(1, SupplyCounts[i] - have);
                if (hold.CanAddItem(item, -1) && hold.AddItem(item))
                {
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Fills the first supply chest nobody built within 9 m that is owned here and not open. Returns true even
        /// when nothing was missing, which still counts as handled.
        /// </summary>
        private static bool RestockLoaded(Vector3 where)
        {
            // Searches colliders within 9 m and walks up to the parent Container, because the
            // collider can sit on a child object.
            foreach (Collider collider in Physics.OverlapSphere(where, 9f))
            {
                Container box = collider != null ? collider.GetComponentInParent<Container>() : null;
                if (box == null || box.IsInUse())
                {
                    continue;
                }
                ZNetView view = box.GetComponent<ZNetView>();
                // Only the owner of the chest's net view writes to it, so two machines never top
                // up the same chest.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }
                // Only the village's own chest counts: a player's chest or cart nearby is skipped.
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetPrefab() != SupplyChest.GetStableHashCode() || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    continue;
                }
                Inventory hold = box.GetInventory();
                if (hold == null)
                {
                    continue;
                }
                int added = TopUp(hold);
                if (added > 0)
                {
                    // Saves the changed inventory through the bound Save delegate, and only when
                    // something was added.
                    SaveContainerBox?.Invoke(box);
                    Plugin.Log.LogInfo("The first village's supply chest was topped back up with " + added + " kind(s) of starter gear.");
                }
                // The first matching chest ends the search even when nothing was missing, so
                // RestockFar does not run.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts the chest at (-3, 0, 6.5), beside the trader, and gives it a default-item table.
        /// With min and max drops equal to the entry count, a chance of 1 and one of each, every
        /// found item is included once at its exact count. If all six are found the chest holds 6
        /// stacks, such as 20 Wood. Missing items are skipped, and no table is set when none are
        /// found.
        /// </summary>
        private static void Supplies(GameObject parent)
        {
            GameObject chest = Instantiate(parent, SupplyChest, new Vector3(-3f, 0f, 6.5f), Quaternion.Euler(0f, 180f, 0f));
            if (chest == null)
            {
                return;
            }
            Container box = chest.GetComponent<Container>();
            if (box == null)
            {
                return;
            }

            List<DropTable.DropData> drops = new List<DropTable.DropData>();
            for (int i = 0; i < SupplyItems.Length; i++)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(SupplyItems[i]);
                if (item == null)
                {
                    continue;
                }
                drops.Add(new DropTable.DropData
                {
                    m_item = item,
                    m_stackMin = SupplyCounts[i],
                    m_stackMax = SupplyCounts[i],
                    m_weight = 1f
                });
            }
            if (drops.Count == 0)
            {
                Plugin.Log.LogWarning("None of the starter tools could be found, so the first village gets an empty supply chest.");
                return;
            }

            box.m_defaultItems = new DropTable
            {
                m_dropMin = drops.Count,
                m_dropMax = drops.Count,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = drops
            };
            Plugin.Log.LogInfo("The first village carries a supply chest with " + drops.Count + " starter item(s).");
        }

        /// <summary>
        /// The central spawn point for every builder. While sketching it records the part at the
        /// same lifted position and returns null without using the parent. Otherwise it spawns
        /// under the parent, names the clone after the prefab and raises it by VillageLife.Lift for
        /// that prefab.
        /// </summary>
        private static GameObject Instantiate(GameObject parent, string prefabName, Vector3 localPosition, Quaternion localRotation)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village; that part is left out.");
                return null;
            }
            if (Sketching != null)
            {
                Sketching.Add(new Blueprints.Part
                {
                    Prefab = prefabName,
                    Position = localPosition + Vector3.up * VillageLife.Lift(prefab),
                    Rotation = localRotation
                });
                return null;
            }
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, parent.transform);
            spawned.name = prefabName;
            spawned.transform.localPosition = localPosition + Vector3.up * VillageLife.Lift(prefab);
            spawned.transform.localRotation = localRotation;
            return spawned;
        }

        /// <summary>
        /// Reports success when an object was spawned. While sketching it always reports success,
        /// so the builders count recorded parts.
        /// </summary>
        private static bool Place(GameObject parent, string prefabName, Vector3 localPosition, Quaternion localRotation)
        {
            return Instantiate(parent, prefabName, localPosition, localRotation) != null || Sketching != null;
        }

        /// <summary>
        /// Per-frame entry point; nothing runs until ZNet exists. Upkeep and ClientTick each keep
        /// their own timers.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            Upkeep();
            VillageTrade.ClientTick();
            ClientTick();
        }

        /// <summary>
        /// Runs every 4 seconds while villages are on. The server also runs the trade tick. Every
        /// machine checks each character, and Keep acts only on villagers this machine owns.
        /// </summary>
        private static void Upkeep()
        {
            if (!On || Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckEvery;
            if (ZNet.instance.IsServer())
            {
                VillageTrade.ServerTick();
            }
            foreach (Character character in Character.GetAllCharacters())
            {
                Keep(character);
            }
        }

        /// <summary>
        /// Uses the biome's clothes only when both the chest and leg items resolve to non-zero
        /// hashes; otherwise it falls back to the leather set. A kind of -1 is passed when biome
        /// villages are off.
        /// </summary>
        private static void Wear(ZDO zdo, int kind)
        {
            int chest = VillageBiomes.ClothesFor(kind, false);
            int legs = VillageBiomes.ClothesFor(kind, true);
            if (chest != 0 && legs != 0)
            {
                zdo.Set(ZDOVars.s_chestItem, chest, false);
                zdo.Set(ZDOVars.s_legItem, legs, false);
                return;
            }
            Wear(zdo);
        }

        /// <summary>
        /// Looks up the leather items once per session. Each piece that exists is set on its own,
        /// so one missing item still leaves the other worn.
        /// </summary>
        private static void Wear(ZDO zdo)
        {
            if (!_looked)
            {
                _looked = true;
                _chestHash = PrefabManager.Instance.GetPrefab(ChestItem) != null ? ChestItem.GetStableHashCode() : 0;
                _legsHash = PrefabManager.Instance.GetPrefab(LegsItem) != null ? LegsItem.GetStableHashCode() : 0;
                if (_chestHash == 0 || _legsHash == 0)
                {
                    Plugin.Log.LogWarning("Could not find the villagers' clothes ('ArmorLeatherChest' and 'ArmorLeatherLegs'), so they will stand bare. This usually means the game renamed those items.");
                }
            }
            if (_chestHash != 0)
            {
                zdo.Set(ZDOVars.s_chestItem, _chestHash, false);
            }
            if (_legsHash != 0)
            {
                zdo.Set(ZDOVars.s_legItem, _legsHash, false);
            }
        }

        /// <summary>
        /// Acts only on live villagers in the Hearthguard group that this machine owns and whose
        /// ZDO has the villager prefab. It mends the villager, makes its ZDO persistent and dresses
        /// it. Then it keeps the villager within 22 m of its home.
        /// </summary>
        private static void Keep(Character character)
        {
            if (character == null || character.IsDead() || character.m_group != VillagerGroup)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null || zdo.GetPrefab() != VillagerHash)
            {
                return;
            }

            VillageReturn.Mend(character);
            if (!zdo.Persistent)
            {
                zdo.Persistent = true;
            }
            Dress(character, zdo);

            Vector3 home = zdo.GetVec3(HomeKey, Vector3.zero);
            Vector3 here = character.transform.position;
            // A zero vector means no home yet, so the first position seen becomes home and this
            // pass stops there.
            if (home == Vector3.zero)
            {
                zdo.Set(HomeKey, here);
                return;
            }
            if (Vector3.Distance(home, here) <= LeashDistance)
            {
                return;
            }
            // Moves the villager straight back to home and clears its follow target so it does not
            // set off again.
            CreatureMover.Move(character, home, character.transform.rotation);
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(null);
            }
        }

        /// <summary>
        /// The same ownership and prefab checks as Keep, but it only dresses and never touches home
        /// or persistence.
        /// </summary>
        internal static void DressNow(Character character)
        {
            if (character == null || character.IsDead() || character.m_group != VillagerGroup)
            {
                return;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo != null && zdo.GetPrefab() == VillagerHash)
            {
                Dress(character, zdo);
            }
        }

        /// <summary>
        /// Stores the fallback name on the ZDO so it stays the same afterwards, and copies it to
        /// the character's display name when it differs.
        /// </summary>
        private static void Dress(Character character, ZDO zdo)
        {
            string name = zdo.GetString(NameKey, "");
            if (string.IsNullOrEmpty(name))
            {
                name = Names[Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % Names.Length];
                zdo.Set(NameKey, name);
            }
            if (character.m_name != name)
            {
                character.m_name = name;
            }
            // Body and clothes are applied only once per DressedNow value. The body uses the
            // stored name, and the clothes depend on the biome kind at the villager's position
            // when biome villages are on.
            if (zdo.GetInt(DressedKey, 0) < DressedNow)
            {
                zdo.Set(DressedKey, DressedNow);
                VikingBody.Dress(zdo, zdo.GetString(NameKey, "Brynjar"));
                Wear(zdo, VillageBiomes.On ? VillageBiomes.KindAt(character.transform.position) : -1);
            }
            // Runs on every call, unlike the dressing step above it.
            VillageTalk.Beardless(zdo);
        }

        /// <summary>
        /// At most every 2 seconds, greets one nearby villager and then stops for this pass. Each
        /// villager waits 18 seconds between greetings. VillageTalk.Shape runs for every villager
        /// reached in the loop, even those out of range.
        /// </summary>
        private static void ClientTick()
        {
            Player player = Player.m_localPlayer;
            if (Time.time < _nextTalk || !On || player == null || player.IsDead() || Chat.instance == null)
            {
                return;
            }
            _nextTalk = Time.time + 2f;
            if (Spoke.Count > 256)
            {
                Spoke.Clear();
            }

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.m_group != VillagerGroup)
                {
                    continue;
                }
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetPrefab() != VillagerHash)
                {
                    continue;
                }
                VillageTalk.Shape(character, zdo);
                if (Vector3.Distance(character.transform.position, player.transform.position) > TalkRange)
                {
                    continue;
                }
                if (Spoke.TryGetValue(zdo.m_uid, out float last) && Time.time - last < TalkEvery)
                {
                    continue;
                }
                Spoke[zdo.m_uid] = Time.time;
                string mood = TalkMood(player, character.transform.position);
                // The line variant is the uid hash modulo 3, so each villager always says the same
                // one of three lines for a mood. The villager's name and the player's name are
                // passed as arguments.
                string line = Loc.T("village_talk_" + mood + "_" + (Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % 3), NameFor(zdo), player.GetPlayerName());
                Chat.instance.SetNpcText(character.gameObject, Vector3.up * 1.9f, 20f, 5f, "", line, false);
                return;
            }
        }

        /// <summary>
        /// Takes the clan of the known village within 40 m, or clan 1 when none is found. For
        /// another clan it returns "sworn" when the player is sworn to it and oaths are on. It
        /// returns "clanfoe" when at war, or when the clan refuses the player's oath and there is
        /// no peace. For clan 1 it returns "foe" for a Hearthguard foe. Every other case uses the
        /// standing tier's mood.
        /// </summary>
        private static string TalkMood(Player player, Vector3 at)
        {
            VillageLife.Known known = VillageLife.KnownNear(at, 40f);
            int clan = known != null ? known.Clan : 1;
            if (clan != 1)
            {
                int sworn = Oaths.Of(player);
                if (Oaths.On && FactionBook.Valid(clan) && sworn == clan)
                {
                    return "sworn";
                }
                if (Oaths.On && FactionBook.Valid(clan) && (Diplomacy.WarWith(player, clan) || (FactionBook.Refuses(clan, sworn) && !Diplomacy.PeaceWith(player, clan))))
                {
                    return "clanfoe";
                }
            }
            else if (Factions.On && Factions.HearthguardFoe(player))
            {
                return "foe";
            }
            return Mood(StandingTier(VillageTrade.LocalStanding));
        }

        /// <summary>
        /// Turns on sketch mode, runs one builder with a null parent and whatever palette is
        /// current, and always turns sketch mode off again. An unknown kind records nothing and
        /// returns null.
        /// </summary>
        internal static Blueprints.Sheet Sketch(string kind)
        {
            List<Blueprints.Part> parts = new List<Blueprints.Part>();
            Sketching = parts;
            try
            {
                switch (kind)
                {
                    case "hut":
                        Hut(null, Vector3.zero, 0f);
                        break;
                    case "wall":
                        WallWithGate();
                        break;
                    case "longhouse":
                        House(null, Vector3.zero, 0f, 6, 4, WallPiece, 3, FloorPiece, Centred);
                        break;
                    case "watchtower":
                        Watchtower(null, Vector3.zero, 0f);
                        break;
                }
            }
            finally
            {
                Sketching = null;
            }

            // Drops null parts and the Unsketched prefabs before measuring, so those parts do not
            // change the centring.
            parts.RemoveAll(part => part == null || Unsketched.Contains(part.Prefab));
            if (parts.Count == 0)
            {
                return null;
            }

            // Centres the sheet on the middle of the horizontal bounding box; heights stay as they
            // were. Parts spanning x -2 to 2 and z -2 to 4 shift by (0, 0, -1).
            Vector3 min = new Vector3(float.MaxValue, 0f, float.MaxValue);
            Vector3 max = new Vector3(float.MinValue, 0f, float.MinValue);
            foreach (Blueprints.Part part in parts)
            {
                min = Vector3.Min(min, new Vector3(part.Position.x, 0f, part.Position.z));
                max = Vector3.Max(max, new Vector3(part.Position.x, 0f, part.Position.z));
            }
            Vector3 middle = new Vector3((min.x + max.x) * 0.5f, 0f, (min.z + max.z) * 0.5f);

            Blueprints.Sheet sheet = new Blueprints.Sheet { Name = kind, Creator = "CysaRa" };
            foreach (Blueprints.Part part in parts)
            {
                part.Position -= middle;
                sheet.Parts.Add(part);
            }
            // Sorted by height so lower parts come first in the sheet.
            sheet.Parts.Sort((a, b) => a.Position.y.CompareTo(b.Position.y));
            return sheet;
        }

        /// <summary>
        /// Places two-course ring pieces at x = ±4 and ±8, leaving x = 0 for the gate, or a door
        /// when no gate prefab exists.
        /// </summary>
        private static void WallWithGate()
        {
            float course = Course(RingPiece);
            for (int i = -2; i <= 2; i++)
            {
                if (i != 0)
                {
                    Stack(null, RingPiece, new Vector3(i * 4f, 0f, 0f), 0f, 0, 2, course);
                }
            }
            string gate = PrefabManager.Instance.GetPrefab("wood_gate") != null ? "wood_gate" : "wood_door";
            Upright(null, gate, Vector3.zero, 0f);
        }

        /// <summary>
        /// Like Use, but for cultures, with the index clamped to 0–4. Roof and gable are chosen as
        /// a pair, and both fall back to the 45° wood pieces together when no pair exists. It also
        /// sets per-hut yaws and the mirror flag for the culture.
        /// </summary>
        private static void UseCulture(int culture)
        {
            int index = Mathf.Clamp(culture, 0, 4);
            string wall = Choose(CultureWalls[index], "wood_wall_half");
            float tall = Tall(wall);
            string roof = "wood_roof_45";
            string gable = "wood_wall_roof_45";
            for (int i = 0; i < CultureRoofs[index].Length; i++)
            {
                string candidateGable = CultureGables[index][Mathf.Min(i, CultureGables[index].Length - 1)];
                if (PrefabManager.Instance.GetPrefab(CultureRoofs[index][i]) != null && PrefabManager.Instance.GetPrefab(candidateGable) != null)
                {
                    roof = CultureRoofs[index][i];
                    gable = candidateGable;
                    break;
                }
            }
            _style = new Style
            {
                Wall = wall,
                Courses = Mathf.Clamp(Mathf.RoundToInt(2f / Mathf.Max(0.5f, tall)), 1, 4),
                Floor = Choose(CultureFloors[index], "wood_floor"),
                Roof = roof,
                Gable = gable,
                Torch = Choose(CultureTorches[index], "piece_groundtorch_wood"),
                Ring = Choose(CultureRings[index], "stone_wall_4x2"),
                Pole = Choose(Stilts, PolePiece),
                Lift = VillageStyleMath.Lifts[index],
                Yaws = VillageStyleMath.HutYaws[index],
                Mirror = VillageStyleMath.Mirrored[index]
            };
        }

        /// <summary>
        /// Returns the culture's yaw for hut 0, 1 or 2, or the fallback when there is no palette,
        /// no yaw list or the index is out of range.
        /// </summary>
        private static float HutYaw(int hut, float fallback)
        {
            if (_style == null || _style.Yaws == null || hut < 0 || hut >= _style.Yaws.Length)
            {
                return fallback;
            }
            return _style.Yaws[hut];
        }

        /// <summary>
        /// Flips a plot to -X and mirrors its yaw through VillageStyleMath.MirrorYaw, but only when
        /// the palette asks for it and the tier's value is 2 or more.
        /// </summary>
        private static VillageTierMath.Plot Mirrored(VillageTierMath.Plot plot, VillageTier tier)
        {
            if (_style == null || !_style.Mirror || (int)tier < 2)
            {
                return plot;
            }
            return new VillageTierMath.Plot(plot.Kind, -plot.X, plot.Z, VillageStyleMath.MirrorYaw(plot.Yaw), plot.HalfX, plot.HalfZ);
        }

        /// <summary>
        /// Registers 16 looks, cultures 1–4 each at village, hamlet, town and stronghold size. Each
        /// is wrapped so one failure is logged and skipped.
        /// </summary>
        private static void RegisterStyles(LocationConfig far)
        {
            Styled(1, "MP_Village_Longhouse", far);
            Styled(1, "MP_VillageHamlet_Longhouse", VillageTier.Hamlet, far);
            Styled(1, "MP_VillageTown_Longhouse", VillageTier.Town, far);
            Styled(1, "MP_VillageStronghold_Longhouse", VillageTier.Stronghold, far);
            Styled(2, "MP_Village_Highland", far);
            Styled(2, "MP_VillageHamlet_Highland", VillageTier.Hamlet, far);
            Styled(2, "MP_VillageTown_Highland", VillageTier.Town, far);
            Styled(2, "MP_VillageStronghold_Highland", VillageTier.Stronghold, far);
            Styled(3, "MP_Village_Stilt", far);
            Styled(3, "MP_VillageHamlet_Stilt", VillageTier.Hamlet, far);
            Styled(3, "MP_VillageTown_Stilt", VillageTier.Town, far);
            Styled(3, "MP_VillageStronghold_Stilt", VillageTier.Stronghold, far);
            Styled(4, "MP_Village_Fort", far);
            Styled(4, "MP_VillageHamlet_Fort", VillageTier.Hamlet, far);
            Styled(4, "MP_VillageTown_Fort", VillageTier.Town, far);
            Styled(4, "MP_VillageStronghold_Fort", VillageTier.Stronghold, far);
            VillageStyles.AddOldPlaces();
        }

        /// <summary>
        /// The finally block clears _style even when RegisterStyled throws, as it sets the palette
        /// itself.
        /// </summary>
        private static void Styled(int culture, string name, LocationConfig far)
        {
            try
            {
                RegisterStyled(culture, name, far);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not build " + name + ", so that look is left out this session. Everything else still works. " + e.Message);
            }
            finally
            {
                _style = null;
            }
        }

        /// <summary>
        /// Sets the culture palette first; RegisterTier reads it through the piece properties and
        /// the culture argument.
        /// </summary>
        private static void Styled(int culture, string name, VillageTier tier, LocationConfig far)
        {
            try
            {
                UseCulture(culture);
                RegisterTier(name, tier, far, culture);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not build " + name + ", so that look is left out this session. Everything else still works. " + e.Message);
            }
            finally
            {
                _style = null;
            }
        }

        /// <summary>
        /// The culture version of the base village, with CultureExtras for the small layout. It
        /// copies all placement rules from "far" and takes its quantity from VillageStyles.Want.
        /// Its Group is LocationName, the same as the base village.
        /// </summary>
        private static void RegisterStyled(int culture, string name, LocationConfig far)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for " + name + ", so that look is left out this session.");
                return;
            }

            UseCulture(culture);
            int count = Build(container, true, true);
            count += CultureExtras(container, culture, VillageTierMath.WallRadii[VillageTierMath.Index(VillageTier.Village)], true);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f)))
            {
                UnityEngine.Object.Destroy(container);
                return;
            }
            count++;
            count += Folk(container);
            // Cleared before Settle, as in RegisterBiome, so the palette is not left set for
            // whatever runs next.
            _style = null;
            Settle(container);

            LocationConfig config = new LocationConfig
            {
                Biome = far.Biome,
                Quantity = VillageStyles.Want(name),
                MinDistance = far.MinDistance,
                MaxDistance = far.MaxDistance,
                MinDistanceFromSimilar = far.MinDistanceFromSimilar,
                ExteriorRadius = far.ExteriorRadius,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = far.MinTerrainDelta,
                MaxTerrainDelta = far.MaxTerrainDelta,
                MinAltitude = far.MinAltitude,
                InForest = false,
                Group = LocationName,
                IconAlways = false,
                IconPlaced = true
            };

            CustomLocation location = new CustomLocation(container, false, config);
            if (location.Location != null)
            {
                location.Location.m_applyRandomDamage = false;
            }
            if (ZoneManager.Instance.AddCustomLocation(location))
            {
                Plugin.Log.LogInfo("Built " + name + " from " + count + " pieces, villagers and trader included. Village styles decides whether it is placed.");
            }
        }

        /// <summary>
        /// Culture 1 adds lane torches, and culture 4 a one-course ring. Cultures 2 and 3 add
        /// cairns or posts only when small is true. Culture 0 adds nothing.
        /// </summary>
        private static int CultureExtras(GameObject parent, int culture, float wallRadius, bool small)
        {
            int count = 0;
            switch (culture)
            {
                case 1:
                    foreach (Vector3 at in LaneTorches)
                    {
                        count += Torch(parent, at) ? 1 : 0;
                    }
                    break;
                case 2:
                    if (small)
                    {
                        foreach (Vector3 at in Cairns)
                        {
                            count += Prop(parent, new[] { "stone_pillar" }, at, at.x * 7f);
                        }
                    }
                    break;
                case 3:
                    if (small)
                    {
                        foreach (Vector3 at in Posts)
                        {
                            count += Prop(parent, new[] { "wood_pole_log", PolePiece }, at, 0f);
                        }
                    }
                    break;
                case 4:
                    count += Ring(parent, wallRadius, 1);
                    break;
            }
            return count;
        }

        private static string RoofPiece => _style == null ? "wood_roof_45" : _style.Roof;

        private static string FloorPiece => _style == null ? "wood_floor" : _style.Floor;

        private static string RingPiece => _style == null ? "stone_wall_4x2" : _style.Ring;

        /// <summary>
        /// Culture 0 and no palette, so these tiers use the default pieces.
        /// </summary>
        private static void RegisterTiers(LocationConfig far)
        {
            RegisterTier("MP_VillageHamlet", VillageTier.Hamlet, far, 0);
            RegisterTier("MP_VillageTown", VillageTier.Town, far, 0);
            RegisterTier("MP_VillageStronghold", VillageTier.Stronghold, far, 0);
        }

        /// <summary>
        /// Levels the ground by tier, builds the core, raises each tier plot and adds the
        /// two-course stone ring when the tier has one. Culture extras are skipped when culture is
        /// 0, or when the culture's palisade would stand on top of an existing stone ring. The
        /// trader is required as in the other builds. The quantity comes from VillageTiers for
        /// plain tiers and VillageStyles for culture looks, and the maximum distance is at least
        /// 9500 m.
        /// </summary>
        private static void RegisterTier(string name, VillageTier tier, LocationConfig far, int culture = 0)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for " + name + ", so that kind of village is left out this session.");
                return;
            }

            int index = VillageTierMath.Index(tier);
            int count = TierGround(container, tier) ? 1 : 0;
            count += Build(container, VillageTierMath.HasThirdHut(tier), false);
            foreach (VillageTierMath.Plot plot in VillageTierMath.PlotsOf(tier))
            {
                count += Raise(container, Mirrored(plot, tier));
            }
            if (VillageTierMath.StoneRing(tier))
            {
                count += Ring(container, VillageTierMath.WallRadii[index]);
            }
            if (culture != 0 && (!VillageStyleMath.Palisade[culture] || !VillageTierMath.StoneRing(tier)))
            {
                count += CultureExtras(container, culture, VillageTierMath.WallRadii[index], tier == VillageTier.Hamlet);
            }
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f)))
            {
                UnityEngine.Object.Destroy(container);
                return;
            }
            count++;
            count += TierFolk(container, VillageTierMath.Folk(tier, Villagers != null ? Mathf.Clamp(Villagers.Value, 0, 8) : 0));
            Settle(container);

            LocationConfig config = new LocationConfig
            {
                Biome = VillageTiers.BiomeOf(tier),
                Quantity = culture == 0 ? VillageTiers.Want(tier) : VillageStyles.Want(name),
                MinDistance = VillageTierMath.MinDistances[index],
                MaxDistance = Mathf.Max(far.MaxDistance, 9500f),
                MinDistanceFromSimilar = VillageTierMath.Apart[index],
                ExteriorRadius = VillageTierMath.Radii[index],
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = VillageTierMath.Deltas[index],
                MinAltitude = 7f,
                InForest = false,
                Group = VillageTiers.NameOf(tier),
                IconAlways = false,
                IconPlaced = true
            };

            CustomLocation location = new CustomLocation(container, false, config);
            if (location.Location != null)
            {
                location.Location.m_applyRandomDamage = false;
            }
            if (ZoneManager.Instance.AddCustomLocation(location))
            {
                Plugin.Log.LogInfo("Built the " + tier.ToString().ToLowerInvariant() + " " + name + " from " + count + " pieces, villagers and trader included. Village tiers"
                    + (culture == 0 ? "" : " and Village styles") + " decide whether it is placed.");
            }
        }

        /// <summary>
        /// The tier version of the leveller, taking its level, smooth and paint radii from the
        /// tier's entries.
        /// </summary>
        private static bool TierGround(GameObject parent, VillageTier tier)
        {
            int index = VillageTierMath.Index(tier);
            GameObject holder = new GameObject("TierGround");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;

            TerrainModifier modifier = holder.AddComponent<TerrainModifier>();
            if (modifier == null)
            {
                return false;
            }
            modifier.m_playerModifiction = false;
            modifier.m_useTerrainCompiler = false;
            modifier.m_sortOrder = 0;
            modifier.m_levelOffset = 0f;
            modifier.m_level = true;
            modifier.m_levelRadius = VillageTierMath.LevelRadii[index];
            modifier.m_square = false;
            modifier.m_smooth = true;
            modifier.m_smoothRadius = VillageTierMath.SmoothRadii[index];
            modifier.m_smoothPower = 3f;
            modifier.m_paintCleared = true;
            modifier.m_paintHeightCheck = false;
            modifier.m_paintType = TerrainModifier.PaintType.Dirt;
            modifier.m_paintRadius = VillageTierMath.Radii[index] * 0.5f;
            modifier.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// The first 8 villagers stand on the 5 m circle as in Folk. Any more stand in a line down
        /// the -z side at z = -12, -16 and so on, facing +z. With 10 wanted, 8 are on the circle
        /// and 2 stand at z = -12 and -16.
        /// </summary>
        private static int TierFolk(GameObject parent, int wanted)
        {
            int circle = Mathf.Min(wanted, 8);
            int placed = 0;
            for (int i = 0; i < circle; i++)
            {
                float angle = 360f / Mathf.Max(1, circle) * i;
                Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 5f);
                placed += Place(parent, VillagerPrefab, at, Quaternion.Euler(0f, angle + 180f, 0f)) ? 1 : 0;
            }
            for (int i = circle; i < wanted; i++)
            {
                placed += Place(parent, VillagerPrefab, new Vector3(0f, 0f, -12f - 4f * (i - circle)), Quaternion.identity) ? 1 : 0;
            }
            return placed;
        }

        /// <summary>
        /// Plot kinds 0–5 map to hut, great hall, keep, smithy, farm and watchtower; any other kind
        /// becomes a stone tower.
        /// </summary>
        private static int Raise(GameObject parent, VillageTierMath.Plot plot)
        {
            Vector3 at = new Vector3(plot.X, 0f, plot.Z);
            switch (plot.Kind)
            {
                case 0:
                    return Hut(parent, at, plot.Yaw);
                case 1:
                    return GreatHall(parent, at, plot.Yaw);
                case 2:
                    return Keep(parent, at, plot.Yaw);
                case 3:
                    return Smithy(parent, at, plot.Yaw);
                case 4:
                    return Farm(parent, at, plot.Yaw, 3, 2);
                case 5:
                    return Watchtower(parent, at, plot.Yaw);
                default:
                    return Tower(parent, at, plot.Yaw);
            }
        }

        /// <summary>
        /// Course height for stacking, with the same under-0.5 guard as WallHeight.
        /// </summary>
        private static float Course(string prefabName)
        {
            float course = Tall(prefabName);
            return course < 0.5f ? 1f : course;
        }

        /// <summary>
        /// Places courses from "from" up to from + count - 1. A non-zero start lets House fill
        /// gable ends above walls that are already standing.
        /// </summary>
        private static int Stack(GameObject parent, string prefabName, Vector3 at, float yaw, int from, int count, float course)
        {
            int placed = 0;
            for (int i = from; i < from + count; i++)
            {
                placed += Upright(parent, prefabName, at + new Vector3(0f, i * course, 0f), yaw) ? 1 : 0;
            }
            return placed;
        }

        /// <summary>
        /// Roof pitch as rise over run from the roof piece's snap points, used to step the gable
        /// ends. A 45° piece gives 1, and a missing or unreadable piece also gives 1.
        /// </summary>
        private static float RoofRise()
        {
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(RoofPiece));
            if (marks.Count == 0)
            {
                return 1f;
            }
            Vector3 span = Edge(marks, false) - Edge(marks, true);
            float run = new Vector2(span.x, span.z).magnitude;
            if (run < 0.1f || span.y < 0.1f)
            {
                return 1f;
            }
            return span.y / run;
        }

        /// <summary>
        /// Centred doors open the panels with |x| ≤ 1 when halfX is over 2, so halfX 6 (panels at
        /// -5 to 5) opens x = -1 and 1. Narrower houses open only x = 1.
        /// </summary>
        private static bool Doorway(int x, int halfX, int door)
        {
            if (door == Open)
            {
                return true;
            }
            if (door == Closed)
            {
                return false;
            }
            if (halfX > 2)
            {
                return Mathf.Abs(x) <= 1;
            }
            return x == 1;
        }

        /// <summary>
        /// Lays a grid of 2 m cells, with panel centres on every second offset from -half + 1 to
        /// half - 1. The floor fills the grid, the back wall is full, the front skips doorway
        /// panels, and both sides are full. Roof chains run from both long walls toward the ridge
        /// with reach halfZ.
        /// </summary>
        private static int House(GameObject parent, Vector3 centre, float yaw, int halfX, int halfZ, string wall, int courses, string floor, int door)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float course = Course(wall);
            float top = course * courses;
            int count = 0;

            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                for (int z = -halfZ + 1; z < halfZ; z += 2)
                {
                    count += Flat(parent, floor, centre + turn * new Vector3(x, 0f, z), yaw) ? 1 : 0;
                }
            }

            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                count += Stack(parent, wall, centre + turn * new Vector3(x, 0f, halfZ), yaw, 0, courses, course);
                if (!Doorway(x, halfX, door))
                {
                    count += Stack(parent, wall, centre + turn * new Vector3(x, 0f, -halfZ), yaw, 0, courses, course);
                }
            }
            for (int z = -halfZ + 1; z < halfZ; z += 2)
            {
                count += Stack(parent, wall, centre + turn * new Vector3(halfX, 0f, z), yaw + 90f, 0, courses, course);
                count += Stack(parent, wall, centre + turn * new Vector3(-halfX, 0f, z), yaw + 90f, 0, courses, course);
            }

            Vector3 forward = turn * Vector3.forward;
            Vector3 back = turn * Vector3.back;
            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                count += Slope(parent, RoofPiece, centre + turn * new Vector3(x, top, -halfZ), forward, halfZ);
                count += Slope(parent, RoofPiece, centre + turn * new Vector3(x, top, halfZ), back, halfZ);
            }

            float rise = RoofRise();
            // Each end climbs in 2 m steps. At every step a gable pair sits 2 * step * rise above
            // the eave, and the end wall under it is filled with round(up / course) extra courses.
            // With halfZ 4, rise 1 and 1 m courses, step 0 adds gables at z = ±4 and no fill. Step
            // 1 adds gables 2 m higher at z = ±2 and two extra courses at z = ±1.
            for (int end = -1; end <= 1; end += 2)
            {
                for (int step = 0; 2 * step < halfZ; step++)
                {
                    float up = 2f * step * rise;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        count += Gable(parent, centre + turn * new Vector3(end * halfX, top + up, side * (halfZ - 2 * step)), side < 0 ? forward : back) ? 1 : 0;
                        int extra = Mathf.RoundToInt(up / course);
                        if (extra > 0)
                        {
                            count += Stack(parent, wall, centre + turn * new Vector3(end * halfX, 0f, side * (halfZ - 2 * step - 1)), yaw + 90f, courses, extra, course);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// A 12 by 8 m, three-course hall with a hearth in the middle. Tables, benches, banners and
        /// front torches are mirrored on both sides, and the throne sits 3.2 m toward the back,
        /// turned to face the front.
        /// </summary>
        private static int GreatHall(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int count = House(parent, centre, yaw, 6, 4, WallPiece, 3, FloorPiece, Centred);
            count += Hearth(parent, centre) ? 1 : 0;
            for (int side = -1; side <= 1; side += 2)
            {
                count += Place(parent, "piece_table", centre + turn * new Vector3(side * 3.5f, 0f, 1.8f), turn) ? 1 : 0;
                count += Place(parent, "piece_bench01", centre + turn * new Vector3(side * 3.5f, 0f, 0.7f), turn) ? 1 : 0;
                count += Place(parent, "piece_banner01", centre + turn * new Vector3(side * 1.6f, 0f, 3.4f), turn) ? 1 : 0;
                count += Torch(parent, centre + turn * new Vector3(side * 2.6f, 0f, -4.8f)) ? 1 : 0;
            }
            count += Place(parent, "piece_throne01", centre + turn * new Vector3(0f, 0f, 3.2f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// An 8 by 8 m stone building with braziers outside the front, banners, benches and a
        /// throne. Its chest is placed with Place, so it gets no default-item table.
        /// </summary>
        private static int Keep(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int count = House(parent, centre, yaw, 4, 4, StoneWallPiece, 3, StoneFloorPiece, Centred);
            for (int side = -1; side <= 1; side += 2)
            {
                count += Place(parent, "piece_brazierfloor01", centre + turn * new Vector3(side * 2.6f, 0f, -4.8f), turn) ? 1 : 0;
                count += Place(parent, "piece_banner02", centre + turn * new Vector3(side * 2.2f, 0f, 3.2f), turn) ? 1 : 0;
                count += Place(parent, "piece_bench01", centre + turn * new Vector3(side * 2.4f, 0f, 0f), Quaternion.Euler(0f, yaw + 90f * side, 0f)) ? 1 : 0;
            }
            count += Place(parent, "piece_throne01", centre + turn * new Vector3(0f, 0f, 3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            count += Place(parent, SupplyChest, centre + turn * new Vector3(-3f, 0f, 3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// A 4 by 4 m open-fronted shed: the front wall is dropped entirely, the forge stands
        /// inside, and its two extensions stand 3 m out in front.
        /// </summary>
        private static int Smithy(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int count = House(parent, centre, yaw, 2, 2, WallPiece, 2, FloorPiece, Open);
            count += Place(parent, "forge", centre + turn * new Vector3(0f, 0f, 0.8f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            count += Place(parent, "forge_ext1", centre + turn * new Vector3(-1.3f, 0f, -3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            count += Place(parent, "forge_ext2", centre + turn * new Vector3(1.3f, 0f, -3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            count += Torch(parent, centre + turn * new Vector3(3.2f, 0f, -3.2f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// A fenced plot of halfX by halfZ. The front leaves out panels with |x| ≤ 1 as a gap,
        /// unless halfX is 1 or less. Each cell gets a cultivated patch. With 3 and 2 the panels
        /// run at x = -2, 0, 2 and z = -1, 1: the front gap is at x = 0, and six patches are
        /// cultivated.
        /// </summary>
        private static int Farm(GameObject parent, Vector3 centre, float yaw, int halfX, int halfZ)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int count = 0;
            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                count += Upright(parent, FencePiece, centre + turn * new Vector3(x, 0f, halfZ), yaw) ? 1 : 0;
                if (Mathf.Abs(x) > 1 || halfX <= 1)
                {
                    count += Upright(parent, FencePiece, centre + turn * new Vector3(x, 0f, -halfZ), yaw) ? 1 : 0;
                }
            }
            for (int z = -halfZ + 1; z < halfZ; z += 2)
            {
                count += Upright(parent, FencePiece, centre + turn * new Vector3(halfX, 0f, z), yaw + 90f) ? 1 : 0;
                count += Upright(parent, FencePiece, centre + turn * new Vector3(-halfX, 0f, z), yaw + 90f) ? 1 : 0;
            }
            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                for (int z = -halfZ + 1; z < halfZ; z += 2)
                {
                    count += Soil(parent, centre + turn * new Vector3(x, 0f, z)) ? 1 : 0;
                }
            }
            return count;
        }

        /// <summary>
        /// A modifier that only paints cultivated soil over 1.3 m, with no levelling or smoothing.
        /// Its sort order of 1 puts it after the order-0 levellers.
        /// </summary>
        private static bool Soil(GameObject parent, Vector3 at)
        {
            GameObject holder = new GameObject("TierSoil");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = at;
            holder.transform.localRotation = Quaternion.identity;

            TerrainModifier modifier = holder.AddComponent<TerrainModifier>();
            if (modifier == null)
            {
                return false;
            }
            modifier.m_playerModifiction = false;
            modifier.m_useTerrainCompiler = false;
            modifier.m_sortOrder = 1;
            modifier.m_level = false;
            modifier.m_smooth = false;
            modifier.m_square = false;
            modifier.m_paintCleared = true;
            modifier.m_paintHeightCheck = false;
            modifier.m_paintType = TerrainModifier.PaintType.Cultivate;
            modifier.m_paintRadius = 1.3f;
            modifier.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Four pole columns at (±1, ±1) rise to at least 4 m, using the same ceil(height / course
        /// - 0.01) as Stilt. 2 m poles give 2 courses and a 4 m deck; 1.5 m poles give 3 courses
        /// and a 4.5 m deck. The deck floor, four parapet panels and a torch sit at that height.
        /// </summary>
        private static int Watchtower(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float course = Course(PolePiece);
            int courses = Mathf.Max(1, Mathf.CeilToInt(WatchHeight / course - 0.01f));
            float deck = course * courses;
            int count = 0;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Stack(parent, PolePiece, centre + turn * new Vector3(x, 0f, z), yaw, 0, courses, course);
                }
            }
            count += Flat(parent, FloorPiece, centre + new Vector3(0f, deck, 0f), yaw) ? 1 : 0;
            count += Upright(parent, WallPiece, centre + turn * new Vector3(0f, deck, 1f), yaw) ? 1 : 0;
            count += Upright(parent, WallPiece, centre + turn * new Vector3(0f, deck, -1f), yaw) ? 1 : 0;
            count += Upright(parent, WallPiece, centre + turn * new Vector3(1f, deck, 0f), yaw + 90f) ? 1 : 0;
            count += Upright(parent, WallPiece, centre + turn * new Vector3(-1f, deck, 0f), yaw + 90f) ? 1 : 0;
            count += Torch(parent, centre + new Vector3(0f, deck, 0f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// Four ring-piece walls 2 m from the centre, stacked max(2, round(6 / course)) high: 2 m
        /// courses give 3 and a 6 m top. Four floor pieces and a brazier cap the top.
        /// </summary>
        private static int Tower(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float course = Course(RingPiece);
            int courses = Mathf.Max(2, Mathf.RoundToInt(6f / course));
            float top = course * courses;
            int count = 0;
            count += Stack(parent, RingPiece, centre + turn * new Vector3(0f, 0f, 2f), yaw, 0, courses, course);
            count += Stack(parent, RingPiece, centre + turn * new Vector3(0f, 0f, -2f), yaw, 0, courses, course);
            count += Stack(parent, RingPiece, centre + turn * new Vector3(2f, 0f, 0f), yaw + 90f, 0, courses, course);
            count += Stack(parent, RingPiece, centre + turn * new Vector3(-2f, 0f, 0f), yaw + 90f, 0, courses, course);
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Flat(parent, FloorPiece, centre + turn * new Vector3(x, top, z), yaw) ? 1 : 0;
                }
            }
            count += Place(parent, "piece_brazierfloor01", centre + new Vector3(0f, top, 0f), turn) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// Widest horizontal distance between two of the lowest snap points, used as the ring
        /// piece's width. It is 4 when that is under 0.5 m, which includes a prefab with no marks.
        /// </summary>
        private static float Across(List<Vector3> marks)
        {
            float lowest = float.MaxValue;
            foreach (Vector3 mark in marks)
            {
                lowest = Mathf.Min(lowest, mark.y);
            }
            float widest = 0f;
            for (int i = 0; i < marks.Count; i++)
            {
                for (int j = i + 1; j < marks.Count; j++)
                {
                    if (Mathf.Abs(marks[i].y - lowest) <= 0.05f && Mathf.Abs(marks[j].y - lowest) <= 0.05f)
                    {
                        widest = Mathf.Max(widest, new Vector2(marks[j].x - marks[i].x, marks[j].z - marks[i].z).magnitude);
                    }
                }
            }
            return widest < 0.5f ? 4f : widest;
        }

        /// <summary>
        /// The default ring height is two courses.
        /// </summary>
        private static int Ring(GameObject parent, float radius)
        {
            return Ring(parent, radius, 2);
        }

        /// <summary>
        /// Spaces RingCount pieces evenly around the circle at i * 360 / pieces degrees and leaves
        /// out those that RingSkips marks. Each piece sits at angle θ on rot(θ)·(0, 0, r) and is
        /// turned θ, so its length runs along the circle. The gate, or a door, stands at (0, 0,
        /// -radius) turned 180°.
        /// </summary>
        private static int Ring(GameObject parent, float radius, int courses)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RingPiece);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + RingPiece + "' for the stronghold, so it stands without its stone ring.");
                return 0;
            }
            float width = Across(Snaps(prefab));
            float course = Course(RingPiece);
            int pieces = VillageTierMath.RingCount(radius, width);
            int count = 0;
            for (int i = 0; i < pieces; i++)
            {
                float angle = i * 360f / pieces;
                if (!VillageTierMath.RingSkips(angle, radius, width))
                {
                    count += Stack(parent, RingPiece, Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius), angle, 0, courses, course);
                }
            }
            string gate = PrefabManager.Instance.GetPrefab("wood_gate") != null ? "wood_gate" : "wood_door";
            count += Upright(parent, gate, new Vector3(0f, 0f, -radius), 180f) ? 1 : 0;
            return count;
        }
    }
}
