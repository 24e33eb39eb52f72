/*
 * Builds village layouts out of vanilla building pieces and registers them as world locations once
 * the vanilla locations are available: a main village, one first village near the start with a
 * stocked chest, and tiered, per-biome and per-culture variants. Each piece is positioned by
 * reading the prefab's own snap points, so walls, roofs and gables line up whatever way a prefab
 * was authored. The shared `_style` field picks the piece set while one layout is built and is
 * cleared after each build. When `CanWait` finds the `SpawnLocation` prefix patched in, `Readied`
 * builds only the loose terrain marks at registration and records the layout in `Unbuilts`;
 * `BuildOnPlacing` then builds the networked pieces just before the first placement. At run time
 * `Tick` keeps villagers named, dressed and near home, has them speak to the local player, and
 * lets the server top up the first village's supply chest.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    //A placeable viking settlement: huts, a square, villagers who stay near home, and a trader.
    //Layouts are registered when the vanilla locations become available; when the placement hook
    //is in place, networked pieces are only built the first time a village of that kind is placed.
    internal static class Village
    {
        //
        // One piece from a group, first found wins.
        //
        private static string Choose(string[] options, string fallback)
        {
            // A null list, or one where no name resolves through PrefabManager, returns the
            // fallback unchanged; Outpost and Prop pass null as the fallback and treat a null
            // result as nothing to place. Empty names are skipped without a lookup.
            if (options != null)
            {
                foreach (string candidate in options)
                {
                    if (!string.IsNullOrEmpty(candidate)
                        && PrefabManager.Instance.GetPrefab(candidate) != null) return candidate;
                }
            }
            return fallback;
        }

        //
        // One building set per biome kind. Each list is tried in order and the first piece the
        // game knows is used.
        //
        private static readonly string[][] BiomeWalls = new string[][]
        {
            new string[] { "wood_wall_half" },
            new string[] { "stone_wall_2x1", "wood_wall_half" },
            new string[] { "woodwall", "wood_wall_half" },
            new string[] { "blackmarble_tile_wall_2x2", "stone_wall_2x1" },
            new string[] { "Piece_grausten_wall_2x2", "stone_wall_2x1" },
            new string[] { "stone_wall_2x1", "wood_wall_half" },
        };
        /// <summary>
        /// The Biome tables are parallel, one row per biome kind 0 to 5, and Use reads every table
        /// with the same index. Container maps those same indexes to location names, so each table
        /// needs six rows in the same order.
        /// </summary>
        private static readonly string[][] BiomeFloors = new string[][]
        {
            new string[] { "wood_floor" },
            new string[] { "stone_floor_2x2", "wood_floor" },
            new string[] { "wood_floor" },
            new string[] { "blackmarble_tile_floor_2x2", "stone_floor_2x2" },
            new string[] { "Piece_grausten_floor_2x2", "stone_floor_2x2" },
            new string[] { "stone_floor_2x2", "wood_floor" },
        };
        private static readonly string[][] BiomeRoofs = new string[][]
        {
            new string[] { "wood_roof_45" },
            new string[] { "darkwood_roof_45", "wood_roof_45" },
            new string[] { "wood_roof_45" },
            new string[] { "darkwood_roof_45", "wood_roof_45" },
            new string[] { "piece_grausten_roof_45", "darkwood_roof_45" },
            new string[] { "darkwood_roof_45", "wood_roof_45" },
        };
        private static readonly string[][] BiomeGables = new string[][]
        {
            new string[] { "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45" },
            new string[] { "ashwood_wall_roof_45", "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45" },
        };
        private static readonly string[][] BiomeTorches = new string[][]
        {
            new string[] { "piece_groundtorch_green", "piece_groundtorch_wood" },
            new string[] { "piece_brazierfloor01", "piece_groundtorch_wood" },
            new string[] { "piece_groundtorch_wood" },
            new string[] { "piece_groundtorch_mist", "piece_dvergr_lantern_pole", "piece_groundtorch_wood" },
            new string[] { "piece_brazierfloor02", "piece_brazierfloor01" },
            new string[] { "piece_groundtorch_blue", "piece_brazierfloor01" },
        };
        private static readonly string[][] BiomeRings = new string[][]
        {
            new string[] { "stone_wall_4x2" },
            new string[] { "stone_wall_4x2" },
            new string[] { "stake_wall", "wood_wall_log" },
            new string[] { "piece_dvergr_stake_wall", "stake_wall" },
            new string[] { "Piece_grausten_wall_4x2", "stone_wall_4x2" },
            new string[] { "stone_wall_4x2" },
        };
        /// <summary>
        /// Choose returns the first pole the game knows, so wood_pole is preferred; PolePiece is
        /// both the second option and the final fallback.
        /// </summary>
        private static readonly string[] Stilts = { "wood_pole", "wood_pole2" };

        //
        // The biome a site may land in.
        //
        internal static readonly string[] BiomeChoices =
        {
            "Meadows", "Black Forest", "Plains", "Meadows and Black Forest", "Meadows, Black Forest and Plains",
        };

        /// <summary>
        /// A villager without a stored name gets an entry picked by the absolute hash of its ZDO id
        /// modulo the twelve names, so NameFor and Dress pick the same name for the same villager.
        /// </summary>
        internal static readonly string[] Names =
        {
            "Brynjar", "Hallveig", "Ottar", "Thora", "Steinar", "Gunnhild", "Ketil", "Ragna", "Ulfar", "Ingibjorg", "Sverre", "Asdis",
        };

        //
        // Supplies for the first village's chest: one of each tool, a couple of torches, and some
        // wood and stone.
        //
        private static readonly string[] SupplyItems = { "Hammer", "Hoe", "Cultivator", "Torch", "Wood", "Stone" };
        /// <summary>
        /// Parallel to SupplyItems index by index: Torch at index 3 wants 2, and Wood and Stone
        /// want 20 each. Supplies and TopUp walk both arrays together, so they must keep the same
        /// length.
        /// </summary>
        private static readonly int[] SupplyCounts = { 1, 1, 1, 2, 20, 20 };
        /// <summary>
        /// Resolved once, when the class is initialised. The one call site uses the
        /// null-conditional operator, so when nothing was resolved a topped-up loaded chest is not
        /// explicitly saved.
        /// </summary>
        private static readonly System.Action<Container> SaveContainerBox = SafeAccess.Call<System.Action<Container>>(typeof(Container), "Save", Type.EmptyTypes);
        /// <summary>
        /// The piece set every builder reads during one layout build. Null selects the plain wood
        /// defaults in the WallPiece, RoofPiece, FloorPiece, RingPiece, GablePiece and WallCourses
        /// getters, so each registration path clears it again after building.
        /// </summary>
        private static Style _style;

        /// <summary>
        /// Fills _style for one biome kind; BiomeParts calls it first so every builder after it
        /// uses that biome's pieces.
        /// </summary>
        private static void Use(int kind)
        {
            string wall = Choose(BiomeWalls[kind], "wood_wall_half");
            // The wall's course height read from its snap marks; Tall returns 2 when it cannot
            // read one.
            float rise = Tall(wall);
            // Courses aims at about 2 m of wall: a 1 m piece gives round(2 / 1) = 2 courses, a 2 m
            // piece gives 1, a 3 m piece gives round(0.67) = 1, and a 0.5 m piece gives 4, the
            // clamp's top.
            _style = new Style
            {
                Wall = wall,
                Courses = Mathf.Clamp(Mathf.RoundToInt(2f / Mathf.Max(0.5f, rise)), 1, 4),
                Floor = Choose(BiomeFloors[kind], "wood_floor"),
                Roof = Choose(BiomeRoofs[kind], "wood_roof_45"),
                Gable = Choose(BiomeGables[kind], "wood_wall_roof_45"),
                Torch = Choose(BiomeTorches[kind], "piece_groundtorch_wood"),
                Ring = Choose(BiomeRings[kind], "stone_wall_4x2"),
                Pole = Choose(Stilts, PolePiece),
                Lift = VillageBiomeMath.Lifts[kind],
            };
        }

        //
        // The generated sites, one per biome kind.
        //
        private static void RegisterBiomes(LocationConfig far)
        {
            // Six passes, matching the six rows of the biome tables. Each kind is registered
            // inside its own try, so one failing kind is logged and the other five are still
            // registered.
            for (int i = 0; i < 6; i++)
            {
                try { RegisterBiome(i, far); }
                catch (Exception ex)
                {
                    // Leaves no biome style behind for the next kind, whichever step threw.
                    _style = null;
                    Plugin.Log.LogWarning("Could not build " + VillageBiomeMath.Names[i]
                        + ", so that kind of village is left out this session. Everything else "
                        + "still works. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds one biome kind's container, then registers it with placement rules taken from the
        /// VillageBiomeMath tables at the same index.
        /// </summary>
        private static void RegisterBiome(int kind, LocationConfig far)
        {
            string name = VillageBiomeMath.Names[kind];
            GameObject container = Container(kind);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for " + name
                    + ", so that kind of village is left out this session.");
                return;
            }
            // Readied returns the part count, or -1 when the trader could not be placed; only in
            // that case is the half-built container destroyed and the kind skipped.
            int held = Readied(name, container, into => BiomeParts(into, kind));
            if (held < 0) { UnityEngine.Object.Destroy(container); return; }
            // Runs over whatever is built at this point. When the networked pieces wait for the
            // first placement, BuildRest settles the container again after building them.
            Settle(container);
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
                IconPlaced = true,
            };
            // The container itself becomes the location prefab. Pieces built into it later by
            // BuildRest are part of every placement made after that.
            CustomLocation custom = new CustomLocation(container, false, config);
            // Turned off so placed villages keep the whole layout instead of getting the game's
            // random damage.
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogInfo("Laid out " + name + " from " + held + " pieces, villagers and "
                    + "trader included. Villages in every biome decides whether it is placed; its "
                    + "pieces are built the first time one is.");
            }
        }

        /// <summary>
        /// Steps run in order: Use sets the biome style, BiomeGround lays this kind's own ground
        /// (so Build is called with ground false), then huts and the square, the kind's extras, the
        /// trader and the villagers. The return is -1 only when the trader is not placed.
        /// </summary>
        private static int BiomeParts(GameObject container, int kind)
        {
            Use(kind);
            int count = BiomeGround(container, kind) ? 1 : 0;
            count += Build(container, thirdHut: true, ground: false);
            count += Extras(container, kind);
            // Place also returns true when the trader is held back for a later pass, so the -1
            // only comes from a missing or uncreated trader prefab.
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f))) return -1;
            count += 1;
            // The Villagers setting is clamped to 0 to 8 before VillageTierMath.Folk turns it into
            // a head count for this kind's size.
            return count + TierFolk(container, VillageTierMath.Folk(
                (VillageTier)VillageBiomeMath.Sizes[kind], Villagers == null ? 0 : Mathf.Clamp(Villagers.Value, 0, 8)));
        }

        /// <summary>
        /// Maps a biome kind to its location prefab name. Any index outside 0 to 5 gives null,
        /// which RegisterBiome logs before skipping the kind.
        /// </summary>
        private static GameObject Container(int kind)
        {
            switch (kind)
            {
                case 0: return ZoneManager.Instance.CreateLocationContainer("MP_VillageSwamp");
                case 1: return ZoneManager.Instance.CreateLocationContainer("MP_VillageMountain");
                case 2: return ZoneManager.Instance.CreateLocationContainer("MP_VillagePlains");
                case 3: return ZoneManager.Instance.CreateLocationContainer("MP_VillageMistlands");
                case 4: return ZoneManager.Instance.CreateLocationContainer("MP_VillageAshlands");
                case 5: return ZoneManager.Instance.CreateLocationContainer("MP_VillageNorth");
                default: return null;
            }
        }

        /// <summary>
        /// The terrain mark that levels, smooths and paints the ground for a biome site, sized from
        /// the VillageBiomeMath radius tables at the same index as the placement rules.
        /// </summary>
        private static bool BiomeGround(GameObject parent, int kind)
        {
            // In the networked-only pass the mark already exists from the loose pass, so it is not
            // made again but still counts as one part.
            if (SkipLoose) return true;
            GameObject holder = new GameObject("BiomeGround");
            holder.transform.SetParent(parent.transform, false);
            // Sits 0.1 m below the container's origin, as the main and tier ground marks also do.
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;
            TerrainModifier terrain = holder.AddComponent<TerrainModifier>();
            if (terrain == null) return false;
            terrain.m_playerModifiction = false;
            terrain.m_useTerrainCompiler = false;
            terrain.m_sortOrder = 0;
            terrain.m_levelOffset = 0f;
            terrain.m_level = true;
            terrain.m_levelRadius = VillageBiomeMath.LevelRadii[kind];
            terrain.m_square = false;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = VillageBiomeMath.SmoothRadii[kind];
            terrain.m_smoothPower = 3f;
            terrain.m_paintCleared = true;
            terrain.m_paintHeightCheck = false;
            terrain.m_paintType = TerrainModifier.PaintType.Dirt;
            // Paints dirt over half of the site's exterior radius: a radius of 26 paints a 13 m
            // circle.
            terrain.m_paintRadius = VillageBiomeMath.Radii[kind] * 0.5f;
            terrain.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// One course above the hut walls: with the default two courses a hall stands three courses
        /// high.
        /// </summary>
        private static int HallCourses { get { return WallCourses + 1; } }

        /// <summary>
        /// Every biome kind gets two side huts; kind 0 gets nothing else. Kinds 1 and 4 add a hall
        /// with a brazier, kinds 2 and 5 a hall with a hearth; kind 2 adds a one-course ring with
        /// watchtowers, kind 3 a ring and the outpost props, and kind 4 a two-course ring with
        /// stone corner towers.
        /// </summary>
        private static int Extras(GameObject parent, int kind)
        {
            int count = SideHuts(parent);
            switch (kind)
            {
                case 1:
                    count += Hall(parent, new Vector3(0f, 0f, 18f), 4, 2, brazier: true);
                    break;
                case 2:
                    count += Hall(parent, new Vector3(0f, 0f, 19.5f), 6, 3, brazier: false);
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 1);
                    count += Corners(parent, VillageBiomeMath.WallRadii[kind], towers: false);
                    break;
                case 3:
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 1);
                    count += Outpost(parent);
                    break;
                case 4:
                    count += Hall(parent, new Vector3(0f, 0f, 19.5f), 4, 3, brazier: true);
                    count += Ring(parent, VillageBiomeMath.WallRadii[kind], 2);
                    count += Corners(parent, VillageBiomeMath.WallRadii[kind], towers: true);
                    break;
                case 5:
                    count += Hall(parent, new Vector3(0f, 0f, 19f), 6, 3, brazier: false);
                    break;
            }
            return count;
        }

        /// <summary>
        /// The two side huts stand 17.5 m either side of the square, 2 m toward the front, turned
        /// 90 and 270 degrees so their fronts face inward.
        /// </summary>
        private static int SideHuts(GameObject parent)
        {
            return Hut(parent, new Vector3(-17.5f, 0f, -2f), 90f)
                + Hut(parent, new Vector3(SideHutX, 0f, -2f), 270f);
        }

        /// <summary>
        /// Six poles under a raised hut: four at the corners (±2, ±2) and two more at the middle of
        /// the x = ±2 sides, each stacked from the ground up to the hut's lift.
        /// </summary>
        private static int Stilt(GameObject parent, Vector3 ground, Quaternion turn, float yaw, float lift)
        {
            string pole = _style != null ? _style.Pole : PolePiece;
            float course = Course(pole);
            // Courses needed to reach the lift, rounded up: a lift of 1.5 m on 2 m poles gives
            // ceil(0.74) = 1, and a lift of 4 m gives ceil(1.99) = 2, because the 0.01 keeps an
            // exact multiple from adding an extra course.
            int high = Mathf.Max(1, Mathf.CeilToInt(lift / course - 0.01f));
            int count = 0;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Stack(parent, pole,
                        ground + turn * new Vector3(2f * x, 0f, 2f * z), yaw, 0, high, course);
                }
            }
            // The middle poles of the two x = ±2 sides, at z = 0.
            count += Stack(parent, pole, ground + turn * new Vector3(-2f, 0f, 0f), yaw, 0, high, course);
            count += Stack(parent, pole, ground + turn * new Vector3(2f, 0f, 0f), yaw, 0, high, course);
            return count;
        }

        //
        // A hall with a doorway, a brazier or hearth in the middle, the throne at the far end,
        // benches along the sides of the wider halls and torches outside the front.
        //
        private static int Hall(GameObject parent, Vector3 centre, int halfX, int halfZ, bool brazier)
        {
            // Halls are placed only with their centre offset and no turn, so every offset below
            // runs along the container's own axes.
            Quaternion unTurned = Quaternion.identity;
            // A Centred doorway opens the two wall positions either side of the middle, x = -1 and
            // 1, leaving a 4 m gap in the front wall.
            int count = House(parent, centre, 0f, halfX, halfZ, WallPiece, HallCourses, FloorPiece, door: 1);
            if (brazier)
            {
                count += Place(parent, "piece_brazierfloor01", centre, unTurned) ? 1 : 0;
            }
            else
            {
                count += Hearth(parent, centre) ? 1 : 0;
            }
            // The throne stands 0.9 m inside the back wall, at +halfZ, turned 180 degrees to face
            // the doorway.
            count += Place(parent, "piece_throne01",
                centre + new Vector3(0f, 0f, halfZ - 0.9f), Quaternion.Euler(0f, 180f, 0f)) ? 1 : 0;
            // Benches stand 1.6 m inside each long side, at ±2.4 for halfX 4, turned 90 degrees on
            // the left and 270 on the right so both face the middle.
            if (halfX >= 4)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    count += Place(parent, "piece_bench01",
                        centre + new Vector3(side * (halfX - 1.6f), 0f, 0f),
                        Quaternion.Euler(0f, side < 0 ? 90f : 270f, 0f)) ? 1 : 0;
                }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // One torch outside each front corner, 0.8 m beyond both the side and the front
                // walls.
                count += Torch(parent, centre + new Vector3(side * (halfX + 0.8f), 0f, -halfZ - 0.8f)) ? 1 : 0;
            }
            return count;
        }

        //
        // Four corner towers (stone) or watchtowers (poles) on the diagonals of the wall ring.
        //
        private static int Corners(GameObject parent, float radius, bool towers)
        {
            int count = 0;
            // The factor is sin 45 degrees, so each tower lands on the ring itself at a diagonal:
            // a radius of 20 puts towers at (±14.14, ±14.14).
            float corner = radius * 0.70710677f;
            for (int across = -1; across <= 1; across += 2)
            {
                for (int ahead = -1; ahead <= 1; ahead += 2)
                {
                    Vector3 at = new Vector3(across * corner, 0f, ahead * corner);
                    // Atan2(x, z) turns each tower to face away from the centre along its
                    // diagonal.
                    float turn = Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg;
                    count += towers ? Tower(parent, at, turn) : Watchtower(parent, at, turn);
                }
            }
            return count;
        }

        //
        // The mistlands square: a demister on the way in, dvergr banners, lanterns, crates and a
        // barrel, each falling back to a vanilla piece.
        //
        private static int Outpost(GameObject parent)
        {
            // Each prop uses the first option the game knows; with none known it is left out and
            // adds nothing to the count.
            int count = 0;
            // Null fallback, so without either demister the way in simply has no lamp.
            string lamp = Choose(new string[] { "dverger_demister_large", "dverger_demister" }, null);
            if (lamp != null) count += Place(parent, lamp, new Vector3(0f, 0f, 17f), Quaternion.identity) ? 1 : 0;
            count += Prop(parent, new string[] { "dvergrprops_banner", "piece_banner05" }, new Vector3(-4f, 0f, 17.5f), 180f);
            count += Prop(parent, new string[] { "dvergrprops_banner", "piece_banner05" }, new Vector3(4f, 0f, 17.5f), 180f);
            count += Prop(parent, new string[] { "dvergrprops_lantern_standing", "piece_groundtorch_mist" }, new Vector3(-5f, 0f, -17f), 0f);
            count += Prop(parent, new string[] { "dvergrprops_lantern_standing", "piece_groundtorch_mist" }, new Vector3(5f, 0f, -17f), 0f);
            // The supply chest stands in for the dvergr crate when the crate is unknown.
            count += Prop(parent, new string[] { "dvergrprops_crate", SupplyChest }, new Vector3(16.5f, 0f, 6f), 90f);
            count += Prop(parent, new string[] { "dvergrprops_barrel", "piece_chest_barrel" }, new Vector3(-16.5f, 0f, 7f), 0f);
            count += Prop(parent, new string[] { "dvergrprops_crate_long", "dvergrprops_crate" }, new Vector3(-12f, 0f, 16f), 30f);
            return count;
        }

        /// <summary>
        /// Places the first known option of a group, turned by yaw; returns 1 when something was
        /// placed or held for a later pass, otherwise 0.
        /// </summary>
        private static int Prop(GameObject parent, string[] options, Vector3 at, float yaw)
        {
            string pick = Choose(options, null);
            return pick != null && Place(parent, pick, at, Quaternion.Euler(0f, yaw, 0f)) ? 1 : 0;
        }

        /// <summary>
        /// False until the setting has been bound, so all upkeep, talk and kill handling stays idle
        /// before then.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Registration waits for the vanilla-locations event; Register guards itself so a second
        /// event does nothing.
        /// </summary>
        internal static void Init()
        {
            ZoneManager.OnVanillaLocationsAvailable += Register;
            ConfigSync.Changed += VillageTiers.Sync;
            ConfigSync.Changed += VillageStyles.Sync;
        }

        /// <summary>
        /// Clears the upkeep and talk timers and the per-villager talk cooldowns; registration
        /// state and waiting layouts are left as they are.
        /// </summary>
        internal static void Reset()
        {
            _nextCheck = 0f;
            _nextTalk = 0f;
            Spoke.Clear();
            VillageTrade.Reset();
        }

        /// <summary>
        /// A stored name wins; otherwise the same hash pick that Dress stores, so the name shown
        /// before Dress has run matches the one it will store.
        /// </summary>
        internal static string NameFor(ZDO zdo)
        {
            if (zdo == null) return Loc.T("village_villager");
            string given = zdo.GetString(NameKey, "");
            if (!string.IsNullOrEmpty(given)) return given;
            return Names[Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % Names.Length];
        }

        /// <summary>
        /// Returns 0 whenever standing prices are off or not yet bound, so prices do not move with
        /// reputation then.
        /// </summary>
        internal static int Standing(string playerId)
        {
            if (StandingPrices == null || !StandingPrices.Value) return 0;
            return Fame.Reputation(playerId);
        }

        /// <summary>
        /// Bands reputation into tiers: -50 or lower gives 0, -49 to -1 gives 1, 0 to 24 gives 2,
        /// 25 to 59 gives 3, and 60 or more gives 4.
        /// </summary>
        internal static int StandingTier(int standing)
        {
            if (standing <= -50) return 0;
            if (standing < 0) return 1;
            if (standing < 25) return 2;
            if (standing < 60) return 3;
            return 4;
        }

        /// <summary>
        /// Tier 2 and any value outside 0 to 4 fall to the stranger word.
        /// </summary>
        internal static string StandingWord(int tier)
        {
            switch (tier)
            {
                case 0: return Loc.T("village_standing_barred");
                case 1: return Loc.T("village_standing_wary");
                case 3: return Loc.T("village_standing_welcome");
                case 4: return Loc.T("village_standing_kin");
                default: return Loc.T("village_standing_stranger");
            }
        }

        /// <summary>
        /// Feeds the talk key: tiers 0 and 1 are wary, 3 and 4 kin, and tier 2 plain.
        /// </summary>
        internal static string Mood(int tier)
        {
            if (tier <= 1) return "wary";
            if (tier >= 3) return "kin";
            return "plain";
        }

        internal static int VillagerHash
        {
            get
            {
                // Computed on first use; 0 stands for not yet computed.
                if (_villagerHash == 0) _villagerHash = VillagerPrefab.GetStableHashCode();
                return _villagerHash;
            }
        }

        /// <summary>
        /// Checks the network prefab hash, not the group, so only the villager prefab counts.
        /// </summary>
        internal static bool IsVillager(Character character)
        {
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetPrefab() == VillagerHash;
        }

        //A slain villager lowers the killer's Hearthguard reputation.
        internal static void KilledVillager(ZDOID attacker, string playerId, string prefab)
        {
            // Only exact, case-sensitive prefab name matches count, and only while villages are
            // on.
            if (!On || !string.Equals(prefab, VillagerPrefab, StringComparison.Ordinal)) return;
            // Reading the reputation before and after lets the log tell a real drop from an
            // unchanged value.
            int before = Fame.Reputation(playerId);
            Fame.AwardReputation(playerId, -VillagerPenalty, 2);
            int after = Fame.Reputation(playerId);
            Plugin.Log.LogWarning("A villager of " + Loc.T("village_name") + " was killed. That player's Hearthguard reputation went from "
                + before + " to " + after
                + (before == after
                    ? ", unchanged because faction fame is off or it is already at the floor."
                    : ". The killer is told now and every standing is sent out again."));
            // Reported when the reputation fell, or when it stayed at or below -100 so a killer
            // already at the floor is still reported.
            if (after < before || after <= -100) Factions.VillagerSlain(attacker, playerId);
        }

        /// <summary>
        /// Runs once per session: registers the main village, then the first village, the three
        /// tiers, the six biome kinds and the sixteen culture looks, all from the same placement
        /// config.
        /// </summary>
        private static void Register()
        {
            if (_registered) return;
            _registered = true;
            // A failure here leaves _registered set, so the session keeps no villages rather than
            // retrying.
            GameObject container = ZoneManager.Instance.CreateLocationContainer(LocationName);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for the village, so no village is registered this session.");
                return;
            }
            // MainParts returns -1 only when the trader prefab is missing, which is the case
            // reported below.
            int held = Readied(LocationName, container, MainParts);
            if (held < 0)
            {
                Plugin.Log.LogWarning("The village trader prefab is missing, so the village is left out of this world.");
                UnityEngine.Object.Destroy(container);
                return;
            }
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
                IconPlaced = true,
            };
            CustomLocation custom = new CustomLocation(container, false, config);
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogInfo("Laid out " + Loc.T("village_name") + " from " + held + " pieces, villagers and "
                    + "trader included. The pieces are built the first time one is placed.");
            }
            // Everything below reads the placement values of this config: the first village copies
            // its radius, terrain delta and altitude, and the culture looks copy most of its
            // fields, so it must be fully filled before these calls.
            RegisterNearStart(config);
            VillageTiers.Remember(config.Biome);
            RegisterTiers(config);
            RegisterBiomes(config);
            RegisterStyles(config);
            MemoryReport.Say("after the villages were laid out", MemoryNote());
        }

        /// <summary>
        /// Clears the style so the main village uses the plain wood set.
        /// </summary>
        private static int MainParts(GameObject container)
        {
            _style = null;
            int count = Build(container);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f))) return -1;
            count += 1;
            return count + Folk(container);
        }

        /// <summary>
        /// The same layout as MainParts plus the supply chest, which is not included in the
        /// returned count.
        /// </summary>
        private static int StartParts(GameObject container)
        {
            _style = null;
            int count = Build(container);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f))) return -1;
            count += 1;
            count += Folk(container);
            Supplies(container);
            return count;
        }

        /// <summary>
        /// Unknown strings and "Meadows" both give Meadows; the mixed choices combine their biomes
        /// through ZoneManager.AnyBiomeOf.
        /// </summary>
        private static Heightmap.Biome BiomeOf(string choice)
        {
            switch (choice)
            {
                case "Black Forest": return Heightmap.Biome.BlackForest;
                case "Plains": return Heightmap.Biome.Plains;
                case "Meadows and Black Forest":
                    return ZoneManager.AnyBiomeOf(new Heightmap.Biome[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest });
                case "Meadows, Black Forest and Plains":
                    return ZoneManager.AnyBiomeOf(new Heightmap.Biome[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains });
                default: return Heightmap.Biome.Meadows;
            }
        }

        /// <summary>
        /// The shared core of every layout: two or three huts around the square, the square itself
        /// and a lore stone beside the trader. Biome and tier builds pass ground false because they
        /// lay their own sized ground mark.
        /// </summary>
        private static int Build(GameObject parent, bool thirdHut = true, bool ground = true)
        {
            int count = ground && Ground(parent) ? 1 : 0;
            // Hut turns come from the culture style when it has them, else 0, 180 and 90 degrees.
            count += Hut(parent, new Vector3(-9f, 0f, -4f), HutYaw(0, 0f));
            count += Hut(parent, new Vector3(9f, 0f, -4f), HutYaw(1, 180f));
            if (thirdHut) count += Hut(parent, new Vector3(-9f, 0f, 9f), HutYaw(2, 90f));
            count += Square(parent);
            count += VillageTalk.LoreStone(parent, new Vector3(-1.9f, 0f, 9.6f), 180f) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// The main village's ground mark, sized from the Village tier entries of the tier tables
        /// with a fixed 13 m dirt circle.
        /// </summary>
        private static bool Ground(GameObject parent)
        {
            // Already built in the loose pass, so the networked pass only counts it.
            if (SkipLoose) return true;
            GameObject holder = new GameObject("MP_VillageGround");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;
            TerrainModifier terrain = holder.AddComponent<TerrainModifier>();
            if (terrain == null)
            {
                Plugin.Log.LogWarning("Could not add a terrain leveller to the village, so it may sit on uneven ground.");
                return false;
            }
            int index = VillageTierMath.Index(VillageTier.Village);
            terrain.m_playerModifiction = false;
            terrain.m_useTerrainCompiler = false;
            terrain.m_sortOrder = 0;
            terrain.m_levelOffset = 0f;
            terrain.m_level = true;
            terrain.m_levelRadius = VillageTierMath.LevelRadii[index];
            terrain.m_square = false;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = VillageTierMath.SmoothRadii[index];
            terrain.m_smoothPower = 3f;
            terrain.m_paintCleared = true;
            terrain.m_paintHeightCheck = false;
            terrain.m_paintType = TerrainModifier.PaintType.Dirt;
            terrain.m_paintRadius = 13f;
            terrain.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Sets the same three support and wear flags on every WearNTear under the container; the
        /// true argument reaches pieces under inactive children too.
        /// </summary>
        private static void Settle(GameObject parent)
        {
            foreach (WearNTear piece in parent.GetComponentsInChildren<WearNTear>(true))
            {
                if (piece == null) continue;
                piece.m_noSupportWear = false;
                piece.m_noRoofWear = false;
                piece.m_supports = true;
            }
        }

        // A prefab's own snap points, in its local space; points added by other mods are skipped.
        internal static List<Vector3> Snaps(GameObject prefab)
        {
            // Reads only the prefab's direct children, in their local positions. A null prefab
            // gives an empty list, which the callers read as "cannot tell": Tall falls back to 2,
            // Edge and Middle to zero, and Bearing to 0 degrees.
            List<Vector3> marks = new List<Vector3>();
            if (prefab == null) return marks;
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                // Children carrying AddedSnapPoint are skipped, so snap points added at run time
                // do not shift the layout.
                if (child != null && child.CompareTag("snappoint") && child.GetComponent<AddedSnapPoint>() == null)
                    marks.Add(child.localPosition);
            }
            return marks;
        }

        internal const string LocationName = "MP_Village";
        internal const string StartLocationName = "MP_VillageStart";
        internal const string StartTriedKey = "MP_VillageStartTried";
        /// <summary>
        /// The first village lands between 250 and 1200 m from the world's centre.
        /// </summary>
        internal const float StartMinDistance = 250f;
        internal const float StartMaxDistance = 1200f;
        /// <summary>
        /// The main village's exterior radius, also copied by the first village and the culture
        /// looks.
        /// </summary>
        internal const float SiteRadius = 26f;
        private const float SiteDelta = 12f;

        // The first village only: a chest stocked with the basics.
        internal const string SupplyKey = "MP_VillageSupply";
        /// <summary>
        /// RestockSupplies checks the chest at most once every 30 minutes.
        /// </summary>
        private const float SupplyMinutes = 30f;
        private const string SupplyChest = "piece_chest_wood";
        /// <summary>
        /// The Time.time at which the next supply check may run; RestockFar moves it to a minute
        /// ahead when the chest is busy.
        /// </summary>
        private static float _supplyAt;

        internal const string VillagerPrefab = "MP_Villager";
        internal const string TraderPrefab = "MP_VillageTrader";
        /// <summary>
        /// ZDO keys: HomeKey stores the position first seen as a villager's home (zero means
        /// unset), NameKey its name and DressedKey the dress version it last got.
        /// </summary>
        internal const string HomeKey = "MP_VillageHome";
        internal const string NameKey = "MP_VillagerName";
        internal const string DressedKey = "MP_VillagerDressed";
        internal const string VillagerGroup = "CysaRaHearthguard";

        private const string ChestItem = "ArmorLeatherChest";
        private const string LegsItem = "ArmorLeatherLegs";
        /// <summary>
        /// Villagers whose DressedKey is below this value are dressed again, so raising it
        /// re-dresses every villager the next time upkeep reaches it.
        /// </summary>
        private const int DressedNow = 2;
        /// <summary>
        /// A villager more than 22 m from home is moved back; upkeep runs every 4 s, a given
        /// villager speaks at most every 18 s, and only within 7 m of the local player.
        /// </summary>
        private const float LeashDistance = 22f;
        private const float CheckEvery = 4f;
        private const float TalkEvery = 18f;
        private const float TalkRange = 7f;

        /// <summary>
        /// Synced settings; each is null until bound, and every reader checks for null before using
        /// the value.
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

        private static bool _registered;
        private static int _villagerHash;
        private static float _nextCheck;
        private static float _nextTalk;
        private static bool _looked;
        private static int _chestHash;
        private static int _legsHash;
        /// <summary>
        /// The Time.time each villager last spoke, keyed by ZDO id; ClientTick empties it once it
        /// holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Spoke = new Dictionary<ZDOID, float>();
        /// <summary>
        /// A reused buffer for the far chest search, emptied after each scan.
        /// </summary>
        private static readonly List<ZDO> SupplyNear = new List<ZDO>();

        //A slain villager lowers the killer's Hearthguard reputation by this much.
        internal const int VillagerPenalty = 8;

        // Build passes: everything at once, only the loose (non-networked) parts at registration,
        // or only the networked parts when a village is placed.
        private const int EveryPart = 0;
        /// <summary>
        /// LooseParts builds only pieces without a ZNetView and holds back the networked ones;
        /// NetworkedParts does the opposite.
        /// </summary>
        private const int LooseParts = 1;
        private const int NetworkedParts = 2;
        /// <summary>
        /// The current pass, read by LeftOut and SkipLoose; Readied and BuildRest put it back to
        /// EveryPart in finally blocks.
        /// </summary>
        private static int _pass;
        /// <summary>
        /// Counts every piece LeftOut holds back; Place, Torch and Hearth compare it before and
        /// after a call to count a held piece as made.
        /// </summary>
        private static int _held;
        private static int _builtLater;
        /// <summary>
        /// An inactive holder, kept across scene loads, for copies of networked prefabs the game
        /// did not yet know.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// 0 not yet checked, 1 the placement hook is patched in, 2 it is not.
        /// </summary>
        private static int _canWait;
        /// <summary>
        /// Non-null only while Sketch runs; Instantiate then records parts in it instead of
        /// creating objects.
        /// </summary>
        private static List<Blueprints.Part> Sketching;

        private const string StoneWallPiece = "stone_wall_2x1";
        private const string StoneFloorPiece = "stone_floor_2x2";
        private const string PolePiece = "wood_pole2";
        private const string FencePiece = "wood_fence";
        private const float WatchHeight = 4f;

        // Doorway kinds for a house's front wall.
        private const int Closed = 0;
        /// <summary>
        /// Doorway and the House callers use the literal values 0, 1 and 2 for these kinds.
        /// </summary>
        private const int Centred = 1;
        private const int Open = 2;

        /// <summary>
        /// The right side hut's x; the left one uses -17.5 directly in SideHuts.
        /// </summary>
        private const float SideHutX = 17.5f;
        private const float SideHutZ = -2f;

        /// <summary>
        /// Layouts whose networked parts wait, keyed by location prefab name. BuildRest removes an
        /// entry before building it, so each kind builds its rest at most once per session.
        /// </summary>
        private static readonly Dictionary<string, Unbuilt> Unbuilts = new Dictionary<string, Unbuilt>(StringComparer.Ordinal);
        /// <summary>
        /// Names dropped from blueprint sheets, so sketches hold only building parts.
        /// </summary>
        private static readonly HashSet<string> Unsketched = new HashSet<string> { "piece_groundtorch_wood", "fire_pit" };

        /// <summary>
        /// The unstyled tiers, culture 0, each with its own location name and group.
        /// </summary>
        private static void RegisterTiers(LocationConfig far)
        {
            RegisterTier("MP_VillageHamlet", VillageTier.Hamlet, far);
            RegisterTier("MP_VillageTown", VillageTier.Town, far);
            RegisterTier("MP_VillageStronghold", VillageTier.Stronghold, far);
        }

        internal static int UnbuiltCount { get { return Unbuilts.Count; } }

        internal static int UnbuiltPieces
        {
            // The sum of held pieces over every waiting layout, as reported by MemoryNote.
            get { int n = 0; foreach (Unbuilt site in Unbuilts.Values) n += site.Waiting; return n; }
        }

        internal static int BuiltLater { get { return _builtLater; } }

        /// <summary>
        /// 0 for an empty or unknown name, and also once that layout has been built.
        /// </summary>
        internal static int WaitingFor(string name)
        {
            Unbuilt site;
            return !string.IsNullOrEmpty(name) && Unbuilts.TryGetValue(name, out site) ? site.Waiting : 0;
        }

        internal static bool IsUnbuilt(string name) { return !string.IsNullOrEmpty(name) && Unbuilts.ContainsKey(name); }

        /// <summary>
        /// True only in the networked-only pass, where the terrain marks already exist from the
        /// loose pass.
        /// </summary>
        private static bool SkipLoose { get { return _pass == NetworkedParts; } }

        // Builds a layout, or only its loose parts when the rest can wait for the first placement.
        private static int Readied(string name, GameObject container, Func<GameObject, int> build)
        {
            // Without the hook everything is built now, and nothing is recorded as waiting.
            if (!CanWait())
            {
                try { return build(container); }
                finally { _style = null; }
            }
            // The loose pass builds the terrain marks and lets LeftOut hold back each networked
            // piece, raising _held; the difference gives how many pieces wait. Since held pieces
            // count as placed, the returned count covers the whole layout, so a layout of 300
            // networked pieces and one ground mark reports about 301 with 300 waiting.
            int before = _held;
            int count;
            _pass = LooseParts;
            try { count = build(container); }
            finally
            {
                _pass = EveryPart;
                _style = null;
            }
            if (count >= 0 && container != null && !string.IsNullOrEmpty(name))
            {
                // The same container and build delegate are kept; BuildRest later runs the
                // delegate again on that container in the networked-only pass.
                Unbuilts[name] = new Unbuilt { Container = container, Rest = build, Waiting = _held - before };
            }
            return count;
        }

        // The rest of a layout can wait only when the placement hook is actually patched in.
        internal static bool CanWait()
        {
            // Checked once per session. The flag is set to "no" first, so any exception thrown
            // while looking leaves it at "no".
            if (_canWait == 0)
            {
                _canWait = 2;
                try
                {
                    MethodInfo spawn = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
                    HarmonyLib.Patches patches = spawn != null ? Harmony.GetPatchInfo(spawn) : null;
                    if (patches != null)
                    {
                        foreach (Patch patch in patches.Prefixes)
                        {
                            // Only a prefix declared by BuildOnPlacing on ZoneSystem.SpawnLocation
                            // counts, since that prefix is what builds the waiting pieces.
                            if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(BuildOnPlacing))
                            {
                                _canWait = 1;
                                break;
                            }
                        }
                    }
                }
                catch (Exception) { }
                if (_canWait != 1)
                {
                    Plugin.Log.LogWarning("Village layouts are built whole this session, because CysaRa could not hook the moment a village is placed. They take more memory but work as before.");
                }
            }
            return _canWait == 1;
        }

        /// <summary>
        /// Decides whether a piece is held back in the current pass: never in EveryPart or for a
        /// null prefab; in the loose pass only networked prefabs are held, and in the networked
        /// pass only non-networked ones.
        /// </summary>
        internal static bool LeftOut(GameObject prefab, string name = null)
        {
            if (_pass == EveryPart || prefab == null) return false;
            bool networked = prefab.GetComponent<ZNetView>() != null;
            if ((_pass == LooseParts) != networked) return false;
            // Held networked prefabs are registered now, while the loose pass runs, so placed
            // villages can keep them later.
            if (networked) Known(prefab, string.IsNullOrEmpty(name) ? Utils.GetPrefabName(prefab) : name);
            _held++;
            return true;
        }

        // A networked piece the game does not know yet is registered so placed villages keep it.
        private static void Known(GameObject prefab, string name)
        {
            // Nothing is copied when the name is empty, has the JVLmock_ prefix, ZNetScene is not
            // up yet, or the scene already knows the name's hash.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null
                || name.StartsWith("JVLmock_", StringComparison.Ordinal)
                || ZNetScene.instance.GetPrefab(name.GetStableHashCode()) != null) return;
            if (_holder == null)
            {
                _holder = new GameObject("MP_VillageKnownPrefabs");
                // Inactive, so the copies parked under it do not run, and kept across scene loads
                // with them.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            // Unity names an instantiated copy with a "(Clone)" suffix, so it is renamed to the
            // prefab name its hash is registered under.
            copy.name = name;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(copy, false));
            PrefabManager.Instance.RegisterToZNetScene(copy);
            Plugin.Log.LogInfo("Village layouts: registered " + name + " with the game so placed villages keep it, as the full layout used to.");
        }

        /// <summary>
        /// Called by the placement prefix. An empty or unknown name does nothing, and the entry is
        /// removed before building so a failure or a later placement never builds it twice.
        /// </summary>
        internal static void BuildRest(string name)
        {
            Unbuilt site;
            if (string.IsNullOrEmpty(name) || !Unbuilts.TryGetValue(name, out site)) return;
            Unbuilts.Remove(name);
            if (site.Container == null) return;
            long started = Stopwatch.GetTimestamp();
            int made = 0;
            // The networked pass reruns the same layout build: terrain marks are only counted,
            // networked pieces are now created, and the delegate re-sets the style itself.
            _pass = NetworkedParts;
            try { made = site.Rest(site.Container); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Some pieces of " + name + " could not be built, so this one may stand with parts missing. " + ex.Message);
            }
            finally
            {
                _pass = EveryPart;
                _style = null;
            }
            // The newly built networked pieces get the same support and wear flags as at
            // registration.
            Settle(site.Container);
            _builtLater++;
            // Stopwatch ticks to milliseconds: a difference of 30,000 ticks at a 10,000,000 Hz
            // frequency gives 3 ms.
            double ms = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            Plugin.Log.LogInfo("Built the pieces of " + name + " now that one is being placed: " + Mathf.Max(0, made) + " parts in "
                + Mathf.RoundToInt((float)ms) + " ms. Village kinds that are never placed in a session keep only their ground marks in memory.");
        }

        internal static string MemoryNote()
        {
            return "Villages: " + Unbuilts.Count + " kind(s) wait with " + UnbuiltPieces
                + " piece(s), villager(s) and trader(s) left unbuilt until one is placed; " + _builtLater + " kind(s) built so far.";
        }

        // A building's parts as a blueprint sheet, centred on the ground and sorted bottom up.
        internal static Blueprints.Sheet Sketch(string kind)
        {
            List<Blueprints.Part> parts = new List<Blueprints.Part>();
            Sketching = parts;
            try
            {
                switch (kind)
                {
                    case "hut": Hut(null, Vector3.zero, 0f); break;
                    case "wall": WallWithGate(); break;
                    case "longhouse": House(null, Vector3.zero, 0f, 6, 4, WallPiece, 3, FloorPiece, 1); break;
                    case "watchtower": Watchtower(null, Vector3.zero, 0f); break;
                }
            }
            finally { Sketching = null; }
            // Drops null entries and the torch and fire-pit names before measuring.
            parts.RemoveAll(part => part == null || Unsketched.Contains(part.Prefab));
            if (parts.Count == 0) return null;
            // Bounds are taken in the ground plane only; the parts are then shifted so the
            // footprint's middle sits at the origin, while their heights are kept.
            Vector3 low = new Vector3(float.MaxValue, 0f, float.MaxValue);
            Vector3 high = new Vector3(float.MinValue, 0f, float.MinValue);
            foreach (Blueprints.Part part in parts)
            {
                low = Vector3.Min(low, new Vector3(part.Position.x, 0f, part.Position.z));
                high = Vector3.Max(high, new Vector3(part.Position.x, 0f, part.Position.z));
            }
            Vector3 middle = new Vector3((low.x + high.x) * 0.5f, 0f, (low.z + high.z) * 0.5f);
            Blueprints.Sheet sheet = new Blueprints.Sheet { Name = kind, Creator = "CysaRa" };
            foreach (Blueprints.Part part in parts)
            {
                part.Position -= middle;
                sheet.Parts.Add(part);
            }
            // Sorted by height so floors come before walls and walls before roofs.
            sheet.Parts.Sort((left, right) => left.Position.y.CompareTo(right.Position.y));
            return sheet;
        }

        /// <summary>
        /// Four ring pieces at x = ±4 and ±8, two courses high, leaving x = 0 for the gate.
        /// </summary>
        private static void WallWithGate()
        {
            float course = Course(RingPiece);
            for (int i = -2; i <= 2; i++)
            {
                if (i != 0) Stack(null, RingPiece, new Vector3(i * 4f, 0f, 0f), 0f, 0, 2, course);
            }
            // Falls back to a door when no wood gate prefab is known.
            string gate = PrefabManager.Instance.GetPrefab("wood_gate") != null ? "wood_gate" : "wood_door";
            Upright(null, gate, Vector3.zero, 0f);
        }

        private static float Lowest(List<Vector3> marks)
        {
            // An empty list gives 0, which callers such as Edge and Tall take as "no height".
            if (marks.Count == 0) return 0f;
            float y = marks[0].y;
            foreach (Vector3 mark in marks) y = Mathf.Min(y, mark.y);
            return y;
        }

        private static float Highest(List<Vector3> marks)
        {
            if (marks.Count == 0) return 0f;
            float y = marks[0].y;
            foreach (Vector3 mark in marks) y = Mathf.Max(y, mark.y);
            return y;
        }

        // The mean of the marks at the lowest (or highest) level of a set.
        internal static Vector3 Edge(List<Vector3> marks, bool lowest)
        {
            // Marks within 0.05 m of the chosen level count as that level: marks at y 0 and 2 on x
            // = -1 and 1 give a lowest edge of (0, 0, 0) and a highest of (0, 2, 0).
            float level = lowest ? Lowest(marks) : Highest(marks);
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - level) < 0.05f) { sum += mark; count++; }
            }
            return count == 0 ? Vector3.zero : sum / count;
        }

        private static Vector3 Middle(List<Vector3> marks)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 mark in marks) sum += mark;
            return marks.Count == 0 ? Vector3.zero : sum / marks.Count;
        }

        //Which way a set's marks run along its most distant pair in the ground plane, with the
        //sign made canonical.
        internal static float Bearing(List<Vector3> marks)
        {
            Vector3 East = Vector3.zero;
            float span = 0f;
            for (int i = 0; i < marks.Count; i++)
            {
                for (int j = i + 1; j < marks.Count; j++)
                {
                    // Every pair is compared in the ground plane, so a set of n marks costs n(n -
                    // 1) / 2 checks.
                    Vector3 recross = new Vector3(marks[j].x - marks[i].x, 0f, marks[j].z - marks[i].z);
                    if (recross.magnitude > span) { span = recross.magnitude; East = recross; }
                }
            }
            // Fewer than two marks, or all within 0.1 m of each other, give 0 degrees.
            if (span < 0.1f) return 0f;
            // Flips the direction so x is positive, or z positive when x is about 0, so both
            // orders of the same pair give one answer: a pair along z gives atan2(-2, 0) = -90
            // degrees.
            if (East.x < -0.001f || (Mathf.Abs(East.x) <= 0.001f && East.z < 0f)) East = -East;
            return Mathf.Atan2(-East.z, East.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The height between a piece's lowest and highest snap marks, or 2 m when the piece has no
        /// marks or they span less than 0.5 m.
        /// </summary>
        private static float Tall(string prefabName)
        {
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(prefabName));
            if (marks.Count == 0) return 2f;
            float rise = Highest(marks) - Lowest(marks);
            return rise < 0.5f ? 2f : rise;
        }

        /// <summary>
        /// Lays a floor piece so the mean of all its marks, turned by yaw, lands on at: a 2 x 2
        /// floor with marks at its corners is shifted by its centre.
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
        /// Turns the piece so its farthest marks run along the wanted yaw, then sets it so the mean
        /// of its lowest marks sits at at.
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

        //
        // Running a pitched piece uphill from the eave: each piece climbs along its own slope,
        // at most four pieces, until the reach is covered.
        //
        private static int Slope(GameObject parent, string prefabName, Vector3 eave, Vector3 heading, float reach)
        {
            // A missing prefab or unreadable slope places nothing and returns 0.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village, so its huts keep an open top.");
                return 0;
            }
            List<Vector3> marks = Snaps(prefab);
            // Lower is the middle of the eave marks; slope, from the lowest to the highest marks,
            // is one piece's climb, with run its horizontal part.
            Vector3 lower = Edge(marks, true);
            Vector3 slope = Edge(marks, false) - lower;
            Vector3 run = new Vector3(slope.x, 0f, slope.z);
            if (run.magnitude < 0.1f || slope.y < 0.1f)
            {
                Plugin.Log.LogWarning("The roof piece '" + prefabName + "' has no slope to read, so the village huts keep an open top.");
                return 0;
            }
            // Turns the piece so its own run points along heading.
            Quaternion turn = Quaternion.Euler(0f, Vector3.SignedAngle(run.normalized, heading, Vector3.up), 0f);
            Vector3 at = eave;
            float across = 0f;
            int count = 0;
            // Pieces are added while the covered run plus 0.05 m falls short of reach, at most
            // four: a 2 m run covers a reach of 2 with one piece and a reach of 4 with two. The
            // first failed placement stops the run.
            while (across + 0.05f < reach && count < 4)
            {
                if (!Place(parent, prefabName, at - turn * lower, turn)) break;
                count += 1;
                across += run.magnitude;
                // The next piece starts where this one tops out, one run along heading and one
                // rise up.
                at += heading * run.magnitude + Vector3.up * slope.y;
            }
            return count;
        }

        private static string GablePiece
        {
            get { return _style == null ? "wood_wall_roof_45" : _style.Gable; }
        }

        //The lowest gable mark farthest from the apex: the foot at the corner of a gable end.
        private static Vector3 Foot(List<Vector3> marks, Vector3 apex)
        {
            // Only marks at the lowest level are considered; the horizontally farthest one from
            // the apex is the foot, and an empty set gives zero.
            float low = Lowest(marks);
            Vector3 best = Vector3.zero;
            float reach = -1f;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - low) >= 0.05f) continue;
                float away = new Vector3(mark.x - apex.x, 0f, mark.z - apex.z).magnitude;
                if (away > reach) { reach = away; best = mark; }
            }
            return best;
        }

        /// <summary>
        /// Sets the gable so its foot sits on eave, turned so foot-to-apex runs along heading,
        /// which puts the apex over the middle of the hut.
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
            Vector3 slope = new Vector3(apex.x - foot.x, 0f, apex.z - foot.z);
            if (slope.magnitude < 0.1f || apex.y - foot.y < 0.1f)
            {
                Plugin.Log.LogWarning("The gable piece '" + GablePiece + "' has no slope to read, so the village huts keep open gable ends.");
                return false;
            }
            Quaternion turn = Quaternion.Euler(0f, Vector3.SignedAngle(slope.normalized, heading, Vector3.up), 0f);
            return Place(parent, GablePiece, eave - turn * foot, turn);
        }

        private static string WallPiece
        {
            get { return _style == null ? "wood_wall_half" : _style.Wall; }
        }

        private static int WallCourses
        {
            get { return _style == null ? 2 : _style.Courses; }
        }

        /// <summary>
        /// Wall height in metres: a 1 m piece over two courses gives 2.
        /// </summary>
        private static float WallHeight()
        {
            float high = Tall(WallPiece);
            return (high < 0.5f ? 1f : high) * WallCourses;
        }

        // Wall pieces stack along their own plane, one course on top of the other.
        private static int Wall(GameObject parent, Vector3 at, float yaw)
        {
            float rise = Tall(WallPiece);
            if (rise < 0.5f) rise = 1f;
            int count = 0;
            for (int course = 0; course < WallCourses; course++)
            {
                count += Upright(parent, WallPiece, at + new Vector3(0f, course * rise, 0f), yaw) ? 1 : 0;
            }
            return count;
        }

        /// <summary>
        /// A 4 x 4 hut: four floor tiles, walls stacked on the 2 m edges, four roof runs meeting
        /// over the middle, gables at each corner, and a torch outside the front corner. The
        /// returned count is every part made or held.
        /// </summary>
        internal static int Hut(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float lift = _style != null ? _style.Lift : 0f;
            Vector3 ground = centre;
            // Everything above the floor starts from the lifted centre; the stilts and the torch
            // use the ground point.
            centre += Vector3.up * lift;
            int count = 0;
            if (lift > 0.05f) count += Stilt(parent, ground, turn, yaw, lift);
            // Floor tiles sit at (±1, ±1), covering the square from -2 to 2.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    count += Flat(parent, FloorPiece, centre + turn * new Vector3(x, 0f, z), yaw) ? 1 : 0;
                }
            }
            // Back wall at z = 2 and both side walls, two panels each; the front wall at z = -2
            // gets only the x = -1 panel, leaving the x = 1 opening as the doorway.
            for (int along = -1; along <= 1; along += 2)
            {
                count += Wall(parent, centre + turn * new Vector3(along, 0f, 2f), yaw);
                count += Wall(parent, centre + turn * new Vector3(2f, 0f, along), yaw + 90f);
                count += Wall(parent, centre + turn * new Vector3(-2f, 0f, along), yaw + 90f);
            }
            count += Wall(parent, centre + turn * new Vector3(-1f, 0f, -2f), yaw);
            float high = WallHeight();
            Vector3 south = turn * Vector3.forward;
            Vector3 north = turn * Vector3.back;
            // Roof runs start at the wall top on both long eaves and climb toward the middle, each
            // covering 2 m.
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(-1f, high, -2f), south, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(1f, high, -2f), south, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(-1f, high, 2f), north, 2f);
            count += Slope(parent, RoofPiece, centre + turn * new Vector3(1f, high, 2f), north, 2f);
            count += Gable(parent, centre + turn * new Vector3(2f, high, -2f), south) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(2f, high, 2f), north) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(-2f, high, -2f), south) ? 1 : 0;
            count += Gable(parent, centre + turn * new Vector3(-2f, high, 2f), north) ? 1 : 0;
            // From the ground point, so a raised hut still has its torch at ground level.
            count += Torch(parent, ground + turn * new Vector3(3.2f, 0f, -3.2f)) ? 1 : 0;
            return count;
        }

        /// <summary>
        /// The square: hearth at the centre with benches either side facing it, a workbench and
        /// maypole at the back corners, fence panels along z = -8 leaving a gap from x = -4 to 4
        /// for the lane out, and two torches by the trader's spot at (0, 0, 7.5).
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
        /// Villagers stand evenly on a 5 m circle, each turned 180 degrees from its own angle so it
        /// faces the middle: four villagers stand at 0, 90, 180 and 270 degrees. A setting of 0
        /// places none.
        /// </summary>
        private static int Folk(GameObject parent)
        {
            int wanted = Mathf.Clamp(Villagers == null ? 0 : Villagers.Value, 0, 8);
            int count = 0;
            for (int i = 0; i < wanted; i++)
            {
                // Max(1, wanted) only guards the division; with wanted 0 the loop does not run.
                float angle = (360f / Mathf.Max(1, wanted)) * i;
                Vector3 spot = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 5f);
                if (Place(parent, VillagerPrefab, spot, Quaternion.Euler(0f, angle + 180f, 0f))) count++;
            }
            return count;
        }

        private static bool Hearth(GameObject parent, Vector3 localPosition)
        {
            int held = _held;
            GameObject fire = Instantiate(parent, "fire_pit", localPosition, Quaternion.identity);
            // A null result still counts when the piece was held back in this pass, seen by _held
            // having moved.
            if (fire == null) return _held != held;
            Fireplace place = fire.GetComponent<Fireplace>();
            if (place != null)
            {
                // Infinite fuel, starting full, so the fire burns without tending.
                place.m_infiniteFuel = true;
                place.m_startFuel = place.m_maxFuel;
            }
            return true;
        }

        private static bool Torch(GameObject parent, Vector3 localPosition)
        {
            int held = _held;
            GameObject torch = Instantiate(parent,
                _style != null ? _style.Torch : "piece_groundtorch_wood",
                localPosition, Quaternion.identity);
            if (torch == null) return _held != held;
            Fireplace light = torch.GetComponent<Fireplace>();
            if (light != null)
            {
                light.m_infiniteFuel = true;
                light.m_startFuel = light.m_maxFuel;
            }
            return true;
        }

        /// <summary>
        /// Server only, with the 30 minute timer moved before the settings are checked, so a
        /// disabled village is looked at again only after the next interval.
        /// </summary>
        internal static void RestockSupplies()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _supplyAt) return;
            _supplyAt = Time.time + SupplyMinutes * 60f;
            if (!On || NearTheStart == null || !NearTheStart.Value) return;
            // Nothing happens until VillageMarker knows where the first village is.
            if (!VillageMarker.Known && !VillageMarker.Locate()) return;
            // A loaded chest is handled directly; the world records are used only when none was
            // found loaded.
            if (RestockLoaded(VillageMarker.Where)) return;
            RestockFar(VillageMarker.Where);
        }

        // Tops up the supply chest from the world's records while it is not loaded, unless
        // someone is using it or another connected peer owns it.
        private static void RestockFar(Vector3 where)
        {
            try
            {
                int chestHash = SupplyChest.GetStableHashCode();
                // The distance is checked again below, so a candidate more than 9 m from the
                // marker is never taken.
                ServerFar.Around(where, 9f, SupplyNear);
                ZDO chest = null;
                foreach (ZDO candidate in SupplyNear)
                {
                    // The supply chest is the first nearby chest of the supply prefab with no
                    // creator, which skips a chest a player built.
                    if (candidate.GetPrefab() == chestHash && candidate.GetLong(ZDOVars.s_creator, 0L) == 0L
                        && Utils.DistanceXZ(candidate.GetPosition(), where) <= 9f) { chest = candidate; break; }
                }
                SupplyNear.Clear();
                // Left alone while a loaded instance exists or before the chest has had its
                // default items added.
                if (chest == null || (ZNetScene.instance != null && ZNetScene.instance.FindInstance(chest) != null)
                    || !chest.GetBool(ZDOVars.s_addedDefaultItems, false)) return;
                long holder = chest.GetOwner();
                // In use, or owned by another connected peer: the chest is tried again in one
                // minute instead of thirty.
                if (chest.GetInt(ZDOVars.s_inUse, 0) == 1 || (holder != 0L && holder != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(holder) != null))
                { _supplyAt = Time.time + 60f; return; }
                GameObject boxPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(chestHash) : null;
                Container template = boxPrefab != null ? boxPrefab.GetComponent<Container>() : null;
                if (template == null) return;
                // An inventory of the prefab's name and size is loaded from the saved items,
                // topped up and written back, with this session taking ownership so the write is
                // its own.
                Inventory hold = new Inventory(template.m_name, null, template.m_width, template.m_height);
                byte[] saved = chest.GetByteArray(ZDOVars.s_items);
                if (saved != null) hold.Load(new ZPackage(saved));
                int added = TopUp(hold);
                if (added == 0) return;
                chest.SetOwner(ZDOMan.GetSessionID());
                ZPackage packed = new ZPackage();
                hold.Save(packed);
                chest.Set(ZDOVars.s_items, packed.GetArray());
                Plugin.Log.LogInfo("The first village's supply chest was topped back up with " + added + " kind(s) of starter gear while nobody was near it.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("The first village's supply chest could not be topped up from the world's records: " + ex.Message); }
        }

        /// <summary>
        /// For each starter item missing from its target count, adds one stack of the shortfall: 12
        /// Wood against a target of 20 adds a stack of 8. The result counts item kinds added, not
        /// units. Unknown items, or stacks the inventory cannot take, are skipped.
        /// </summary>
        private static int TopUp(Inventory hold)
        {
            int added = 0;
            for (int i = 0; i < SupplyItems.Length; i++)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(SupplyItems[i]) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                // Items are counted by their shared display name.
                int have = hold.CountItems(drop.m_itemData.m_shared.m_name, -1, false);
                if (have >= SupplyCounts[i]) continue;
                ItemDrop.ItemData piece = drop.m_itemData.Clone();
                piece.m_dropPrefab = prefab;
                piece.m_stack = Mathf.Max(1, SupplyCounts[i] - have);
                if (hold.CanAddItem(piece, -1) && hold.AddItem(piece)) added++;
            }
            return added;
        }

        private static bool RestockLoaded(Vector3 where)
        {
            // The first supply chest nobody built within 9 m that this peer owns and nobody is
            // using stops the search, even when it needed nothing.
            foreach (Collider hit in Physics.OverlapSphere(where, 9f))
            {
                // The collider's Container is looked up through its parents, so hits on any part
                // of a chest find it.
                Container here = hit != null ? hit.GetComponentInParent<Container>() : null;
                if (here == null || here.IsInUse()) continue;
                ZNetView view = here.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                // Only the village's own chest counts, as in RestockFar: a player's chest or cart nearby is skipped.
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetPrefab() != SupplyChest.GetStableHashCode() || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                Inventory hold = here.GetInventory();
                if (hold == null) continue;
                int added = TopUp(hold);
                // Saved explicitly, so the new contents reach the chest's stored items.
                if (added > 0) { SaveContainerBox?.Invoke(here); Plugin.Log.LogInfo("The first village's supply chest was topped back up with " + added + " kind(s) of starter gear."); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the chest's default drop table rather than filling an inventory. One-of-each with
        /// equal minimum and maximum and a chance of 1 gives each known item once, at its fixed
        /// count. In the loose pass the chest is held back and nothing is set; the networked pass
        /// runs StartParts again and stocks it then.
        /// </summary>
        private static void Supplies(GameObject parent)
        {
            GameObject chest = Instantiate(parent, SupplyChest, new Vector3(-3f, 0f, 6.5f), Quaternion.Euler(0f, 180f, 0f));
            if (chest == null) return;
            Container box = chest.GetComponent<Container>();
            if (box == null) return;
            string[] items = SupplyItems;
            int[] wanted = SupplyCounts;
            List<DropTable.DropData> drops = new List<DropTable.DropData>();
            for (int i = 0; i < items.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(items[i]);
                if (prefab == null) continue;
                drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = wanted[i], m_stackMax = wanted[i], m_weight = 1f });
            }
            if (drops.Count == 0)
            {
                Plugin.Log.LogWarning("None of the starter tools could be found, so the first village gets an empty supply chest.");
                return;
            }
            box.m_defaultItems = new DropTable { m_dropMin = drops.Count, m_dropMax = drops.Count, m_dropChance = 1f, m_oneOfEach = true, m_drops = drops };
            Plugin.Log.LogInfo("The first village carries a supply chest with " + drops.Count + " starter item(s).");
        }

        /// <summary>
        /// Instantiates a prefab as a child at a local position, raised by VillageLife.Lift for
        /// that prefab. Returns null when the prefab is unknown, while sketching, or when LeftOut
        /// holds it back in this pass.
        /// </summary>
        private static GameObject Instantiate(GameObject parent, string prefabName, Vector3 localPosition, Quaternion localRotation)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for the village; that part is left out.");
                return null;
            }
            // While a blueprint is sketched, parts are only collected as names and offsets.
            if (Sketching != null)
            {
                Sketching.Add(new Blueprints.Part { Prefab = prefabName,
                    Position = localPosition + Vector3.up * VillageLife.Lift(prefab),
                    Rotation = localRotation });
                return null;
            }
            // Held back in this pass: LeftOut has raised _held, which callers read as placed.
            if (LeftOut(prefab)) return null;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent.transform);
            instance.name = prefabName;
            instance.transform.localPosition = localPosition + Vector3.up * VillageLife.Lift(prefab);
            instance.transform.localRotation = localRotation;
            return instance;
        }

        /// <summary>
        /// True when the piece was created, recorded in a sketch, or held back for another pass.
        /// </summary>
        private static bool Place(GameObject parent, string prefabName, Vector3 localPosition, Quaternion localRotation)
        {
            int held = _held;
            return Instantiate(parent, prefabName, localPosition, localRotation) != null || Sketching != null || _held != held;
        }

        /// <summary>
        /// Upkeep throttles itself to every 4 s and ClientTick to every 2 s, so calling this each
        /// frame is cheap.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null) return;
            Upkeep();
            VillageTrade.ClientTick();
            ClientTick();
        }

        /// <summary>
        /// Only the peer owning a villager changes it, because Keep returns early for villagers it
        /// does not own.
        /// </summary>
        private static void Upkeep()
        {
            if (!On || Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;

            if (ZNet.instance.IsServer()) VillageTrade.ServerTick();

            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++) Keep(characters[i]);
        }

        /// <summary>
        /// Uses the biome's clothes only when both a chest and a legs item are known for the kind;
        /// otherwise the leather pair. Dress passes -1 when biome villages are off.
        /// </summary>
        private static void Wear(ZDO zdo, int kind)
        {
            int chest = VillageBiomes.ClothesFor(kind, false);
            int legs = VillageBiomes.ClothesFor(kind, true);
            if (chest != 0 && legs != 0) { zdo.Set(ZDOVars.s_chestItem, chest); zdo.Set(ZDOVars.s_legItem, legs); return; }
            Wear(zdo);
        }

        /// <summary>
        /// The clothes are looked up once per session; a missing item keeps hash 0 and is not worn.
        /// </summary>
        private static void Wear(ZDO zdo)
        {
            if (!_looked)
            {
                _looked = true;
                _chestHash = PrefabManager.Instance.GetPrefab(ChestItem) != null
                    ? ChestItem.GetStableHashCode() : 0;
                _legsHash = PrefabManager.Instance.GetPrefab(LegsItem) != null
                    ? LegsItem.GetStableHashCode() : 0;
                if (_chestHash == 0 || _legsHash == 0)
                {
                    Plugin.Log.LogWarning("Could not find the villagers' clothes ('" + ChestItem
                        + "' and '" + LegsItem + "'), so they will stand bare. This usually means the "
                        + "game renamed those items.");
                }
            }
            if (_chestHash != 0) zdo.Set(ZDOVars.s_chestItem, _chestHash);
            if (_legsHash != 0) zdo.Set(ZDOVars.s_legItem, _legsHash);
        }

        /// <summary>
        /// Runs for the owning peer only, so one peer writes each villager's ZDO.
        /// </summary>
        private static void Keep(Character character)
        {
            if (character == null || character.IsDead() || character.m_group != VillagerGroup) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null || zdo.GetPrefab() != VillagerHash) return;

            VillageReturn.Mend(character);
            // Made persistent so the villager is kept with the world.
            if (!zdo.Persistent) zdo.Persistent = true;

            Dress(character, zdo);

            // The first position seen is home; a villager who strays too far is moved back.
            Vector3 home = zdo.GetVec3(HomeKey, Vector3.zero);
            Vector3 at = character.transform.position;
            // The first position seen is stored as home and nothing else happens on that pass.
            if (home == Vector3.zero) { zdo.Set(HomeKey, at); return; }
            if (Vector3.Distance(home, at) <= LeashDistance) return;

            CreatureMover.Move(character, home, character.transform.rotation);
            MonsterAI ai = character.GetComponent<MonsterAI>();
            // Clears any follow target so the villager does not walk straight back out.
            if (ai != null) ai.SetFollowTarget(null);
        }

        internal static void DressNow(Character character)
        {
            if (character == null || character.IsDead() || character.m_group != VillagerGroup) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo != null && zdo.GetPrefab() == VillagerHash) Dress(character, zdo);
        }

        /// <summary>
        /// Stores a name once, refreshes the character's display name, dresses each villager once
        /// per dress version, and calls VillageTalk.Beardless on every pass.
        /// </summary>
        private static void Dress(Character character, ZDO zdo)
        {
            string given = zdo.GetString(NameKey, "");
            if (string.IsNullOrEmpty(given))
            {
                // The same pick NameFor uses, now stored so it no longer depends on the hash.
                given = Names[Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % Names.Length];
                zdo.Set(NameKey, given);
            }
            if (character.m_name != given) character.m_name = given;

            if (zdo.GetInt(DressedKey, 0) < DressedNow)
            {
                zdo.Set(DressedKey, DressedNow);
                // Biome sites dress from the building's own biome so villager and walls agree.
                VikingBody.Dress(zdo, zdo.GetString(NameKey, "Brynjar"));
                Wear(zdo, VillageBiomes.On ? VillageBiomes.KindAt(character.transform.position) : -1);
            }
            VillageTalk.Beardless(zdo);
        }

        // A villager within talk range says a line now and then, shown only to the local player.
        private static void ClientTick()
        {
            Player player = Player.m_localPlayer;
            if (Time.time < _nextTalk || !On || player == null || player.IsDead() || Chat.instance == null) return;
            _nextTalk = Time.time + 2f;
            if (Spoke.Count > 256) Spoke.Clear();

            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null || character.IsDead() || character.m_group != VillagerGroup) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetPrefab() != VillagerHash) continue;
                VillageTalk.Shape(character, zdo);
                if (Vector3.Distance(character.transform.position, player.transform.position) > TalkRange) continue;
                float last;
                if (Spoke.TryGetValue(zdo.m_uid, out last) && Time.time - last < TalkEvery) continue;
                Spoke[zdo.m_uid] = Time.time;
                string mood = TalkMood(player, character.transform.position);
                // The key is village_talk_, the mood and a variant 0 to 2 from the villager's id
                // hash, so a villager always picks the same variant; the villager's and player's
                // names are passed in.
                string text = Loc.T("village_talk_" + mood + "_" + (Mathf.Abs(zdo.m_uid.ID.GetHashCode()) % 3), NameFor(zdo), player.GetPlayerName());
                Chat.instance.SetNpcText(character.gameObject, Vector3.up * 1.9f, 20f, 5f, "", text, false);
                break;
            }
        }

        // A clan's own village first; a settlement that belongs to nobody meets the Hearthguard's mood.
        private static string TalkMood(Player player, Vector3 at)
        {
            VillageLife.Known home = VillageLife.KnownNear(at, 40f);
            int clan = home != null ? home.Clan : 1;
            if (clan != 1)
            {
                int sworn = Oaths.Of(player);
                if (Oaths.On && FactionBook.Valid(clan) && sworn == clan) return "sworn";
                if (Oaths.On && FactionBook.Valid(clan)
                    && (Diplomacy.WarWith(player, clan) || (FactionBook.Refuses(clan, sworn) && !Diplomacy.PeaceWith(player, clan)))) return "clanfoe";
            }
            else if (Factions.On && Factions.HearthguardFoe(player))
            {
                return "foe";
            }
            return Mood(StandingTier(VillageTrade.LocalStanding));
        }

        /// <summary>
        /// The first village: one placement in the Meadows, tried early and from the centre
        /// outward, with no spacing from similar sites and an icon shown before it is found.
        /// Radius, terrain delta and altitude come from the main village's config.
        /// </summary>
        private static void RegisterNearStart(LocationConfig far)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(StartLocationName);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for the first village, so only the far ones are placed.");
                return;
            }
            // StartParts returns -1 only when the trader is missing; the container is then
            // destroyed and only the far villages remain.
            if (Readied(StartLocationName, container, StartParts) < 0) { UnityEngine.Object.Destroy(container); return; }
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
                IconPlaced = true,
            };
            CustomLocation custom = new CustomLocation(container, false, config);
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogInfo("A first " + Loc.T("village_name") + " is ready to land in the meadows between " + Mathf.RoundToInt(StartMinDistance) + " and "
                    + Mathf.RoundToInt(StartMaxDistance) + " metres from the start. Village near the start decides whether it is placed.");
            }
        }

        /// <summary>
        /// One layout's piece set. Yaws and Mirror are set only by UseCulture, so biome styles
        /// leave them empty and HutYaw uses its fallbacks.
        /// </summary>
        private sealed class Style
        {
            public string Wall;
            public int Courses;
            public string Floor;
            public string Roof;
            public string Gable;
            public string Torch;
            public string Ring;
            public string Pole;
            public float Lift;
            public float[] Yaws;
            public bool Mirror;
        }

        /// <summary>
        /// Rest is the same build delegate used at registration, run again on Container in the
        /// networked-only pass; Waiting is how many pieces it held back.
        /// </summary>
        private sealed class Unbuilt
        {
            internal GameObject Container;
            internal Func<GameObject, int> Rest;
            internal int Waiting;
        }

        // Builds the waiting pieces of a village kind just before the game places one.
        [HarmonyPatch]
        private static class BuildOnPlacing
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
            private static void BuildBeforeSpawning(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode)
            {
                // Nothing is built for client-mode spawns or when no layout waits. The location's
                // prefab name is the key Readied stored, and any exception is only logged, so
                // placement goes on.
                if (mode == ZoneSystem.SpawnMode.Client || location == null || Unbuilts.Count == 0) return;
                try { BuildRest(location.m_prefabName); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not build the pieces of " + location.m_prefabName + " before placing it. " + ex.Message);
                }
            }
        }

        //
        // Building looks for the styled villages.
        //
        private static readonly string[][] CultureWalls = new string[][]
        {
            new string[] { "wood_wall_half" },
            new string[] { "woodwall", "wood_wall_half" },
            new string[] { "stone_wall_2x1", "wood_wall_half" },
            new string[] { "wood_wall_half" },
            new string[] { "woodwall", "wood_wall_half" },
        };
        /// <summary>
        /// Five rows, one per culture 0 to 4; UseCulture clamps the culture into that range.
        /// </summary>
        private static readonly string[][] CultureFloors = new string[][]
        {
            new string[] { "wood_floor" },
            new string[] { "wood_floor" },
            new string[] { "stone_floor_2x2", "wood_floor" },
            new string[] { "wood_floor" },
            new string[] { "wood_floor" },
        };
        private static readonly string[][] CultureRoofs = new string[][]
        {
            new string[] { "wood_roof_45" },
            new string[] { "darkwood_roof_45", "wood_roof_45" },
            new string[] { "wood_roof_45" },
            new string[] { "wood_roof", "wood_roof_45" },
            new string[] { "darkwood_roof_45", "wood_roof_45" },
        };
        private static readonly string[][] CultureGables = new string[][]
        {
            new string[] { "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45", "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45" },
            new string[] { "wood_wall_roof", "wood_wall_roof_45" },
            new string[] { "wood_wall_roof_45", "wood_wall_roof_45" },
        };
        private static readonly string[][] CultureTorches = new string[][]
        {
            new string[] { "piece_groundtorch_wood" },
            new string[] { "piece_groundtorch_wood" },
            new string[] { "piece_brazierfloor01", "piece_groundtorch_wood" },
            new string[] { "piece_groundtorch_wood" },
            new string[] { "piece_groundtorch", "piece_groundtorch_wood" },
        };
        private static readonly string[][] CultureRings = new string[][]
        {
            new string[] { "stone_wall_4x2" },
            new string[] { "stone_wall_4x2" },
            new string[] { "stone_wall_4x2" },
            new string[] { "stone_wall_4x2" },
            new string[] { "stake_wall", "stone_wall_4x2" },
        };
        /// <summary>
        /// Four torches, two either side of the lane, at z = -12 and -14.5.
        /// </summary>
        private static readonly Vector3[] LaneTorches =
        {
            new Vector3(-4.4f, 0f, -12f), new Vector3(4.4f, 0f, -12f), new Vector3(-4.4f, 0f, -14.5f), new Vector3(4.4f, 0f, -14.5f),
        };
        /// <summary>
        /// Each pillar's yaw is seven times its x, so the three stand turned differently.
        /// </summary>
        private static readonly Vector3[] Cairns =
        {
            new Vector3(-16.5f, 0f, 1f), new Vector3(16.5f, 0f, 9f), new Vector3(-6.5f, 0f, 16.5f),
        };
        /// <summary>
        /// Two posts beside each side hut, at x = ±16.
        /// </summary>
        private static readonly Vector3[] Posts =
        {
            new Vector3(16f, 0f, -4f), new Vector3(16f, 0f, -6.5f), new Vector3(-16f, 0f, -4f), new Vector3(-16f, 0f, -6.5f),
        };

        // A roof and gable pair is only used when both pieces exist.
        private static void UseCulture(int culture)
        {
            // Walks the roof options in order, pairing each with the gable at the same index, or
            // the last gable when the gable list is shorter. The first pair whose pieces both
            // exist wins; with none, the wood 45 degree pair is used.
            int kind = Mathf.Clamp(culture, 0, 4);
            string wall = Choose(CultureWalls[kind], "wood_wall_half");
            float rise = Tall(wall);
            string roof = "wood_roof_45";
            string gable = "wood_wall_roof_45";
            for (int step = 0; step < CultureRoofs[kind].Length; step++)
            {
                if (PrefabManager.Instance.GetPrefab(CultureRoofs[kind][step]) != null
                    && PrefabManager.Instance.GetPrefab(CultureGables[kind][Mathf.Min(step, CultureGables[kind].Length - 1)]) != null)
                {
                    roof = CultureRoofs[kind][step];
                    gable = CultureGables[kind][Mathf.Min(step, CultureGables[kind].Length - 1)];
                    break;
                }
            }
            _style = new Style
            {
                Wall = wall,
                Courses = Mathf.Clamp(Mathf.RoundToInt(2f / Mathf.Max(0.5f, rise)), 1, 4),
                Floor = Choose(CultureFloors[kind], "wood_floor"),
                Roof = roof,
                Gable = gable,
                Torch = Choose(CultureTorches[kind], "piece_groundtorch_wood"),
                Ring = Choose(CultureRings[kind], "stone_wall_4x2"),
                Pole = Choose(Stilts, PolePiece),
                Lift = VillageStyleMath.Lifts[kind],
                Yaws = VillageStyleMath.HutYaws[kind],
                Mirror = VillageStyleMath.Mirrored[kind],
            };
        }

        /// <summary>
        /// Uses the style's turn for a hut index when it has one, else the fallback.
        /// </summary>
        private static float HutYaw(int hut, float fallback)
        {
            return _style == null || _style.Yaws == null || hut < 0 || hut >= _style.Yaws.Length
                ? fallback : _style.Yaws[hut];
        }

        /// <summary>
        /// Only Town and larger tiers, by enum order, are mirrored, and only when the culture asks
        /// for it: x flips sign and the yaw goes through VillageStyleMath.MirrorYaw.
        /// </summary>
        private static VillageTierMath.Plot Mirrored(VillageTierMath.Plot plot, VillageTier tier)
        {
            return _style == null || !_style.Mirror || (int)tier < (int)VillageTier.Town
                ? plot : new VillageTierMath.Plot(plot.Kind, -plot.X, plot.Z, VillageStyleMath.MirrorYaw(plot.Yaw), plot.HalfX, plot.HalfZ);
        }

        /// <summary>
        /// Four cultures, each as a base village and three tiers, make sixteen locations.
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
        /// RegisterStyled sets its style inside StyledParts; the finally clears whatever style is
        /// left after either outcome.
        /// </summary>
        private static void Styled(int culture, string name, LocationConfig far)
        {
            try { RegisterStyled(culture, name, far); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not build " + name + ", so that look is left out this session. " + "Everything else still works. " + ex.Message);
            }
            finally { _style = null; }
        }

        /// <summary>
        /// The style is set before RegisterTier and again inside TierParts; the finally clears it
        /// afterwards.
        /// </summary>
        private static void Styled(int culture, string name, VillageTier tier, LocationConfig far)
        {
            try
            {
                UseCulture(culture);
                RegisterTier(name, tier, far, culture);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not build " + name + ", so that look is left out this session. "
                    + "Everything else still works. " + ex.Message);
            }
            finally { _style = null; }
        }

        /// <summary>
        /// A culture's base village, placed by the main village's rules; only the quantity comes
        /// from VillageStyles for this name. Group is the main village's group.
        /// </summary>
        private static void RegisterStyled(int culture, string name, LocationConfig far)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
            if (container == null)
            {
                Plugin.Log.LogWarning("Could not make a location container for " + name + ", so that look is left out this session.");
                return;
            }
            int held = Readied(name, container, into => StyledParts(into, culture));
            if (held < 0) { UnityEngine.Object.Destroy(container); return; }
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
                IconPlaced = true,
            };
            CustomLocation custom = new CustomLocation(container, false, config);
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogInfo("Laid out " + name + " from " + held + " pieces, villagers and "
                    + "trader included. Village styles decides whether it is placed; its "
                    + "pieces are built the first time one is.");
            }
        }

        /// <summary>
        /// The base layout in the culture's pieces, with the culture's small extras at the Village
        /// tier's wall radius.
        /// </summary>
        private static int StyledParts(GameObject container, int culture)
        {
            UseCulture(culture);
            int count = Build(container);
            count += CultureExtras(container, culture, VillageTierMath.WallRadii[VillageTierMath.Index(VillageTier.Village)], true);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f))) return -1;
            count += 1;
            return count + Folk(container);
        }

        /// <summary>
        /// Culture 1 lines the lane out with torches; 2 and 3 add pillars or posts only when small;
        /// 4 adds a one-course ring. Any other culture adds nothing.
        /// </summary>
        private static int CultureExtras(GameObject parent, int culture, float wallRadius, bool small)
        {
            int count = 0;
            switch (culture)
            {
                case 1:  // torches along the lane out
                    foreach (Vector3 mark in LaneTorches) count += Torch(parent, mark) ? 1 : 0;
                    break;
                case 2:  // stone pillars around the square
                    if (small)
                        foreach (Vector3 mark in Cairns)
                            count += Prop(parent, new string[] { "stone_pillar" }, mark, mark.x * 7f);
                    break;
                case 3:  // posts beside the side huts
                    if (small)
                        foreach (Vector3 mark in Posts)
                            count += Prop(parent, new string[] { "wood_pole_log", PolePiece }, mark, 0f);
                    break;
                case 4:  // fort: a one-course ring
                    count += Ring(parent, wallRadius, 1);
                    break;
            }
            return count;
        }

        private static string RoofPiece
        {
            get { return _style == null ? "wood_roof_45" : _style.Roof; }
        }

        private static string FloorPiece
        {
            get { return _style == null ? "wood_floor" : _style.Floor; }
        }

        private static string RingPiece
        {
            get { return _style == null ? "stone_wall_4x2" : _style.Ring; }
        }

        /// <summary>
        /// Registers one tier layout. Culture 0 takes the tier's own quantity, any other culture
        /// its style's quantity; the farthest distance is at least 9500 m, and the group is the
        /// tier's name so tiers space out by kind.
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
            int held = Readied(name, container, into => TierParts(into, tier, culture));
            if (held < 0) { UnityEngine.Object.Destroy(container); return; }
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
                IconPlaced = true,
            };
            CustomLocation custom = new CustomLocation(container, false, config);
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogInfo("Laid out the " + tier.ToString().ToLowerInvariant() + " " + name + " from " + held + " pieces, villagers and "
                    + "trader included. Village tiers" + (culture == 0 ? "" : " and Village styles") + " decide whether it is placed; its "
                    + "pieces are built the first time one is.");
            }
        }

        /// <summary>
        /// Culture 0 clears the style so unstyled tiers use the wood set.
        /// </summary>
        private static int TierParts(GameObject container, VillageTier tier, int culture)
        {
            if (culture != 0) UseCulture(culture);
            else _style = null;
            int index = VillageTierMath.Index(tier);
            int count = TierGround(container, tier) ? 1 : 0;
            count += Build(container, VillageTierMath.HasThirdHut(tier), false);
            // Each plot from VillageTierMath is raised after mirroring for the current style.
            foreach (VillageTierMath.Plot plot in VillageTierMath.PlotsOf(tier)) count += Raise(container, Mirrored(plot, tier));
            if (VillageTierMath.StoneRing(tier)) count += Ring(container, VillageTierMath.WallRadii[index]);
            // The culture's extras are skipped when the culture uses a palisade and the tier
            // already has a stone ring, so such a site gets one ring, not two.
            if (culture != 0 && (!VillageStyleMath.Palisade[culture] || !VillageTierMath.StoneRing(tier)))
                count += CultureExtras(container, culture, VillageTierMath.WallRadii[index], tier == VillageTier.Hamlet);
            if (!Place(container, TraderPrefab, new Vector3(0f, 0f, 7.5f), Quaternion.Euler(0f, 180f, 0f))) return -1;
            count += 1;
            // The Villagers setting is clamped to 0 to 8 before the tier sets its head count.
            return count + TierFolk(container, VillageTierMath.Folk(tier, Villagers == null ? 0 : Mathf.Clamp(Villagers.Value, 0, 8)));
        }

        /// <summary>
        /// The tier's ground mark, sized from the VillageTierMath tables at the tier's index.
        /// </summary>
        private static bool TierGround(GameObject parent, VillageTier tier)
        {
            if (SkipLoose) return true;
            int index = VillageTierMath.Index(tier);
            GameObject holder = new GameObject("TierGround");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            holder.transform.localRotation = Quaternion.identity;
            TerrainModifier terrain = holder.AddComponent<TerrainModifier>();
            if (terrain == null) return false;
            terrain.m_playerModifiction = false;
            terrain.m_useTerrainCompiler = false;
            terrain.m_sortOrder = 0;
            terrain.m_levelOffset = 0f;
            terrain.m_level = true;
            terrain.m_levelRadius = VillageTierMath.LevelRadii[index];
            terrain.m_square = false;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = VillageTierMath.SmoothRadii[index];
            terrain.m_smoothPower = 3f;
            terrain.m_paintCleared = true;
            terrain.m_paintHeightCheck = false;
            terrain.m_paintType = TerrainModifier.PaintType.Dirt;
            terrain.m_paintRadius = VillageTierMath.Radii[index] * 0.5f;
            terrain.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Up to eight villagers stand on the 5 m circle; the rest line the road out from z = -12,
        /// 4 m apart: ten villagers put eight on the circle and two at z = -12 and -16.
        /// </summary>
        private static int TierFolk(GameObject parent, int wanted)
        {
            int standing = Mathf.Min(wanted, 8);
            int count = 0;
            for (int i = 0; i < standing; i++)
            {
                float angle = (360f / Mathf.Max(1, standing)) * i;
                Vector3 spot = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 5f);
                if (Place(parent, VillagerPrefab, spot, Quaternion.Euler(0f, angle + 180f, 0f))) count++;
            }
            for (int i = standing; i < wanted; i++)   // the rest stand in a line along the road out
            {
                if (Place(parent, VillagerPrefab, new Vector3(0f, 0f, -12f - 4f * (i - standing)), Quaternion.identity)) count++;
            }
            return count;
        }

        // One plot's building, by kind.
        private static int Raise(GameObject parent, VillageTierMath.Plot plot)
        {
            Vector3 at = new Vector3(plot.X, 0f, plot.Z);
            switch (plot.Kind)
            {
                case 0: return Hut(parent, at, plot.Yaw);
                case 1: return GreatHall(parent, at, plot.Yaw);
                case 2: return Keep(parent, at, plot.Yaw);
                case 3: return Smithy(parent, at, plot.Yaw);
                case 4: return Farm(parent, at, plot.Yaw, 3, 2);
                case 5: return Watchtower(parent, at, plot.Yaw);
                default: return Tower(parent, at, plot.Yaw);
            }
        }

        // A prefab's course height, read off its snap marks.
        private static float Course(string prefabName)
        {
            float high = Tall(prefabName);
            return high < 0.5f ? 1f : high;
        }

        /// <summary>
        /// Stacks count pieces from course `from` upward, each course height `course` above the
        /// last, and returns how many were placed.
        /// </summary>
        private static int Stack(GameObject parent, string prefabName, Vector3 at, float yaw, int from, int count, float course)
        {
            int made = 0;
            for (int course_up = from; course_up < from + count; course_up++)
                made += Upright(parent, prefabName, at + new Vector3(0f, course_up * course, 0f), yaw) ? 1 : 0;
            return made;
        }

        /// <summary>
        /// The roof's climb per metre of run: marks rising 2 m over a 2 m run give 1. Unreadable
        /// marks give 1.
        /// </summary>
        private static float RoofRise()
        {
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(RoofPiece));
            if (marks.Count == 0) return 1f;
            Vector3 lower = Edge(marks, true);
            Vector3 upper = Edge(marks, false);
            Vector3 slope = upper - lower;
            float run = new Vector2(slope.x, slope.z).magnitude;
            return run < 0.1f || slope.y < 0.1f ? 1f : slope.y / run;
        }

        // Whether a front wall position is left open: never when closed, always when open,
        // otherwise the middle of a wide wall or one position of a narrow one.
        private static bool Doorway(int x, int halfX, int door)
        {
            // With halfX 6 the wall positions are -5, -3, -1, 1, 3 and 5, so a centred doorway
            // opens -1 and 1; with halfX 2 the positions are -1 and 1, and only 1 opens.
            if (door == 2) return true;
            if (door == 0) return false;
            if (halfX > 2) return Mathf.Abs(x) <= 1;
            return x == 1;
        }

        // A rectangular house: floors, walls with a doorway in the front wall, a pitched roof
        // and gable ends with walls stacked up under them.
        private static int House(GameObject parent, Vector3 centre, float yaw, int halfX, int halfZ,
            string wall, int courses, string floor, int door)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float step = Course(wall);
            // Wall height in metres: three courses of a 1 m wall give 3.
            float high = step * courses;
            int made = 0;

            for (int x = -halfX + 1; x < halfX; x += 2)
                for (int z = -halfZ + 1; z < halfZ; z += 2)
                    made += Flat(parent, floor, centre + turn * new Vector3(x, 0f, z), yaw) ? 1 : 0;

            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                // The back wall at +halfZ is always full; the front wall at -halfZ skips the
                // doorway positions.
                made += Stack(parent, wall, centre + turn * new Vector3(x, 0f, halfZ), yaw, 0, courses, step);
                if (!Doorway(x, halfX, door))
                    made += Stack(parent, wall, centre + turn * new Vector3(x, 0f, -halfZ), yaw, 0, courses, step);
            }
            for (int z = -halfZ + 1; z < halfZ; z += 2)
            {
                made += Stack(parent, wall, centre + turn * new Vector3(halfX, 0f, z), yaw + 90f, 0, courses, step);
                made += Stack(parent, wall, centre + turn * new Vector3(-halfX, 0f, z), yaw + 90f, 0, courses, step);
            }

            Vector3 south = turn * Vector3.forward;
            Vector3 north = turn * Vector3.back;
            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                // Each 2 m column gets two roof runs, from the front and back eaves, each climbing
                // halfZ toward the ridge.
                made += Slope(parent, RoofPiece, centre + turn * new Vector3(x, high, -halfZ), south, halfZ);
                made += Slope(parent, RoofPiece, centre + turn * new Vector3(x, high, halfZ), north, halfZ);
            }
            float rise = RoofRise();
            // Gables step up each end wall. Row r sits 2r m in from the eave and 2r times the roof
            // rise higher; under it a wall stack starting at the top course fills the gap. With
            // halfZ 4, a rise of 1, 1 m courses and three courses, row 1 puts gables at z = ±2, 2
            // m above the wall top, and two extra courses at z = ±1.
            for (int end = -1; end <= 1; end += 2)
                for (int row = 0; 2 * row < halfZ; row++)
                {
                    float wallHigh = 2f * row * rise;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        made += Gable(parent, centre + turn * new Vector3(end * halfX, high + wallHigh, side * (halfZ - 2 * row)), side < 0 ? south : north) ? 1 : 0;
                        int tower = Mathf.RoundToInt(wallHigh / step);
                        if (tower > 0)
                            made += Stack(parent, wall, centre + turn * new Vector3(end * halfX, 0f, side * (halfZ - 2 * row - 1)), yaw + 90f, courses, tower, step);
                    }
                }
            return made;
        }

        /// <summary>
        /// A 12 x 8 hall three courses high, with a hearth, tables and benches down each side,
        /// banners at the back, torches outside the front and a throne facing the doorway.
        /// </summary>
        private static int GreatHall(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int made = House(parent, centre, yaw, 6, 4, WallPiece, 3, FloorPiece, 1);
            made += Hearth(parent, centre) ? 1 : 0;
            for (int side = -1; side <= 1; side += 2)
            {
                made += Place(parent, "piece_table", centre + turn * new Vector3(side * 3.5f, 0f, 1.8f), turn) ? 1 : 0;
                made += Place(parent, "piece_bench01", centre + turn * new Vector3(side * 3.5f, 0f, 0.7f), turn) ? 1 : 0;
                made += Place(parent, "piece_banner01", centre + turn * new Vector3(side * 1.6f, 0f, 3.4f), turn) ? 1 : 0;
                // Torches along the front, outside the long wall.
                made += Torch(parent, centre + turn * new Vector3(side * 2.6f, 0f, -4.8f)) ? 1 : 0;
            }
            made += Place(parent, "piece_throne01", centre + turn * new Vector3(0f, 0f, 3.2f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            return made;
        }

        /// <summary>
        /// An 8 x 8 stone house three courses high; the chest beside the throne uses the supply
        /// chest prefab.
        /// </summary>
        private static int Keep(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int made = House(parent, centre, yaw, 4, 4, StoneWallPiece, 3, StoneFloorPiece, 1);
            // Braziers flank the way in, banners hang at the back, benches line the sides; a throne
            // and a chest stand at the far wall.
            for (int side = -1; side <= 1; side += 2)
            {
                made += Place(parent, "piece_brazierfloor01", centre + turn * new Vector3(side * 2.6f, 0f, -4.8f), turn) ? 1 : 0;
                made += Place(parent, "piece_banner02", centre + turn * new Vector3(side * 2.2f, 0f, 3.2f), turn) ? 1 : 0;
                made += Place(parent, "piece_bench01", centre + turn * new Vector3(side * 2.4f, 0f, 0f), Quaternion.Euler(0f, yaw + 90f * side, 0f)) ? 1 : 0;
            }
            made += Place(parent, "piece_throne01", centre + turn * new Vector3(0f, 0f, 3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            made += Place(parent, SupplyChest, centre + turn * new Vector3(-3f, 0f, 3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            return made;
        }

        /// <summary>
        /// A 4 x 4 house, two courses high, with its whole front left open; the forge faces the
        /// open front and its two extensions stand just outside.
        /// </summary>
        private static int Smithy(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int made = House(parent, centre, yaw, 2, 2, WallPiece, 2, FloorPiece, 2);
            made += Place(parent, "forge", centre + turn * new Vector3(0f, 0f, 0.8f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            made += Place(parent, "forge_ext1", centre + turn * new Vector3(-1.3f, 0f, -3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            made += Place(parent, "forge_ext2", centre + turn * new Vector3(1.3f, 0f, -3f), Quaternion.Euler(0f, yaw + 180f, 0f)) ? 1 : 0;
            made += Torch(parent, centre + turn * new Vector3(3.2f, 0f, -3.2f)) ? 1 : 0;
            return made;
        }

        // A fenced field with a gap in the front fence and cultivated soil inside.
        private static int Farm(GameObject parent, Vector3 centre, float yaw, int halfX, int halfZ)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int made = 0;
            for (int x = -halfX + 1; x < halfX; x += 2)
            {
                made += Upright(parent, FencePiece, centre + turn * new Vector3(x, 0f, halfZ), yaw) ? 1 : 0;
                // The front fence skips the middle: with halfX 3 the positions are -2, 0 and 2,
                // and only 0 is left open.
                if (Mathf.Abs(x) > 1 || halfX <= 1)
                    made += Upright(parent, FencePiece, centre + turn * new Vector3(x, 0f, -halfZ), yaw) ? 1 : 0;
            }
            for (int z = -halfZ + 1; z < halfZ; z += 2)
            {
                made += Upright(parent, FencePiece, centre + turn * new Vector3(halfX, 0f, z), yaw + 90f) ? 1 : 0;
                made += Upright(parent, FencePiece, centre + turn * new Vector3(-halfX, 0f, z), yaw + 90f) ? 1 : 0;
            }

            // With halfX 3 and halfZ 2 this gives six patches, at x = -2, 0 and 2 by z = -1 and 1.
            for (int x = -halfX + 1; x < halfX; x += 2)
                for (int z = -halfZ + 1; z < halfZ; z += 2)
                    made += Soil(parent, centre + turn * new Vector3(x, 0f, z)) ? 1 : 0;
            return made;
        }

        /// <summary>
        /// Paint-only mark: no levelling or smoothing, cultivated soil in a 1.3 m circle, with sort
        /// order 1 where the ground marks use 0.
        /// </summary>
        private static bool Soil(GameObject parent, Vector3 at)
        {
            // Built in the loose pass, so the networked pass only counts it.
            if (SkipLoose) return true;
            GameObject holder = new GameObject("TierSoil");
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = at;
            holder.transform.localRotation = Quaternion.identity;
            TerrainModifier terrain = holder.AddComponent<TerrainModifier>();
            if (terrain == null) return false;
            terrain.m_playerModifiction = false;
            terrain.m_useTerrainCompiler = false;
            terrain.m_sortOrder = 1;
            terrain.m_level = false;
            terrain.m_smooth = false;
            terrain.m_square = false;
            terrain.m_paintCleared = true;
            terrain.m_paintHeightCheck = false;
            terrain.m_paintType = TerrainModifier.PaintType.Cultivate;
            terrain.m_paintRadius = 1.3f;
            terrain.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Four poles at (±1, ±1) rise to about WatchHeight; a floor, four walls and a torch sit on
        /// top. With 2 m poles, ceil(4 / 2 - 0.01) = 2 courses put the top at 4 m.
        /// </summary>
        private static int Watchtower(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float pole = Course(PolePiece);
            int high = Mathf.Max(1, Mathf.CeilToInt(WatchHeight / pole - 0.01f));
            float up = pole * high;
            int made = 0;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    made += Stack(parent, PolePiece, centre + turn * new Vector3(x, 0f, z), yaw, 0, high, pole);
            made += Flat(parent, FloorPiece, centre + new Vector3(0f, up, 0f), yaw) ? 1 : 0;
            made += Upright(parent, WallPiece, centre + turn * new Vector3(0f, up, 1f), yaw) ? 1 : 0;
            made += Upright(parent, WallPiece, centre + turn * new Vector3(0f, up, -1f), yaw) ? 1 : 0;
            made += Upright(parent, WallPiece, centre + turn * new Vector3(1f, up, 0f), yaw + 90f) ? 1 : 0;
            made += Upright(parent, WallPiece, centre + turn * new Vector3(-1f, up, 0f), yaw + 90f) ? 1 : 0;
            made += Torch(parent, centre + new Vector3(0f, up, 0f)) ? 1 : 0;
            return made;
        }

        /// <summary>
        /// Four ring pieces stacked around a 4 m square to about 6 m, with four floor tiles and a
        /// brazier on top. A 2 m course gives round(6 / 2) = 3 courses and a 6 m top; the count
        /// never goes below two courses.
        /// </summary>
        private static int Tower(GameObject parent, Vector3 centre, float yaw)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float course = Course(RingPiece);
            int high = Mathf.Max(2, Mathf.RoundToInt(6f / course));
            float up = course * high;
            int made = 0;
            made += Stack(parent, RingPiece, centre + turn * new Vector3(0f, 0f, 2f), yaw, 0, high, course);
            made += Stack(parent, RingPiece, centre + turn * new Vector3(0f, 0f, -2f), yaw, 0, high, course);
            made += Stack(parent, RingPiece, centre + turn * new Vector3(2f, 0f, 0f), yaw + 90f, 0, high, course);
            made += Stack(parent, RingPiece, centre + turn * new Vector3(-2f, 0f, 0f), yaw + 90f, 0, high, course);
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    made += Flat(parent, FloorPiece, centre + turn * new Vector3(x, up, z), yaw) ? 1 : 0;
            made += Place(parent, "piece_brazierfloor01", centre + new Vector3(0f, up, 0f), turn) ? 1 : 0;
            return made;
        }

        // The width between a piece's lowest marks, or 4 when it cannot be read.
        private static float Across(List<Vector3> marks)
        {
            float low = float.MaxValue;
            foreach (Vector3 mark in marks) low = Mathf.Min(low, mark.y);
            float span = 0f;
            for (int i = 0; i < marks.Count; i++)
                for (int j = i + 1; j < marks.Count; j++)
                    if (Mathf.Abs(marks[i].y - low) <= 0.05f && Mathf.Abs(marks[j].y - low) <= 0.05f)
                        span = Mathf.Max(span, new Vector2(marks[j].x - marks[i].x, marks[j].z - marks[i].z).magnitude);
            return span < 0.5f ? 4f : span;
        }

        private static int Ring(GameObject parent, float radius)
        {
            // Two courses unless a caller asks otherwise.
            return Ring(parent, radius, 2);
        }

        // A wall ring of stacked pieces around the site with a gate at the south.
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
            // The number of positions and which ones to skip both come from VillageTierMath for
            // this radius and piece width.
            int rows = VillageTierMath.RingCount(radius, width);
            int made = 0;
            for (int i = 0; i < rows; i++)
            {
                float angle = i * 360f / rows;
                if (VillageTierMath.RingSkips(angle, radius, width)) continue;
                // Each piece sits at radius on its angle with yaw equal to that angle; Upright
                // lays its run along local x turned by the angle, which is tangent to the ring. At
                // 90 degrees the piece sits at (radius, 0, 0) and runs along -z.
                made += Stack(parent, RingPiece,
                    Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius),
                    angle, 0, courses, course);
            }
            string gate = PrefabManager.Instance.GetPrefab("wood_gate") != null ? "wood_gate" : "wood_door";
            // The gate closes the south opening, at -radius, turned to face outward.
            made += Upright(parent, gate, new Vector3(0f, 0f, -radius), 180f) ? 1 : 0;
            return made;
        }
    }
}
