/*
 * Builds five kinds of ocean-floor sites out of placed prefabs, registers them as custom
 * locations, and lets zones place them only while the underwater world is on. Init runs once: it
 * hooks Register to the vanilla-locations event, fills Names and hands each spot to OldPlaces.
 * When the event fires, Register passes each spot to Build. Build takes the spot's Bit layout from
 * Plan, instantiates the pieces into a location container and adds it with a LocationConfig. The
 * Harmony prefix on ZoneSystem.PlaceLocations reads Names, so it lets everything through until
 * Init has filled it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The sites on the ocean floor. Each is built from placed prefabs into a location container
    /// and registered with the game, and is only placed while the underwater world is on.
    /// </summary>
    [HarmonyPatch]
    internal static class UnderwaterPlaces
    {
        /// <summary>
        /// Makes Init run once. A second call returns before the event handler or the OldPlaces
        /// entries could be added twice.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Makes Register run once, so a second firing of the event does not build and add the
        /// sites again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Counts ore spot pieces put into containers across all built sites, including those on a
        /// chance. RandomSpawn may still drop them when a site spawns, so this is an upper count.
        /// </summary>
        internal static int OreSpots;

        /// <summary>The prefab names of the sites.</summary>
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Shorthand for one piece. By default it has no turn, is always present, snaps to the
        /// floor and has no fallback. X, Y and Z are local offsets inside the site's container, and
        /// Turn is degrees about the vertical axis.
        /// </summary>
        private static Bit B(string prefab, float x, float z, float turn = 0f, float chance = 1f,
                             float y = 0f, bool snap = true, string fallback = null)
        {
            return new Bit { Prefab = prefab, Fallback = fallback, X = x, Y = y, Z = z, Turn = turn, Chance = chance, Snap = snap };
        }

        /// <summary>
        /// The sunken town is laid out in groups: core ruins, then pieces with a fallback, then
        /// floating lights and fish with snap off and a set height, then chests, pickups and ore
        /// spots.
        /// </summary>
        private static readonly Bit[] Town =
        {
            B("MP_UW_Hall",   0f, 7f, turn: 180f),
            B("MP_UW_Arch",   0f, -9f),
            B("MP_UW_Column",  7f, -3f, turn: 20f),
            B("MP_UW_Column", -7.5f, -2f, turn: 75f, chance: 0.7f),
            B("MP_UW_Column", -10f, 9f, turn: 140f, chance: 0.6f),
            B("MP_UW_Wall",   11f, 5f, turn: 90f),
            B("MP_UW_Wall",  -12f, 3f, turn: 260f, chance: 0.6f),
            B("MP_UW_RuneStone", -6f, -12f, turn: 30f),
            B("MP_UW_Wreck",  15f, -11f, turn: 35f, chance: 0.8f),
            B("MP_UW_Rocks", -15f, -8f, turn: 10f),
            B("MP_UW_Rocks",  13f, 14f, turn: 200f, chance: 0.7f),
            B("MP_UW_Kelp", -13f, 12f),
            B("MP_UW_Kelp", -16f, -1f, turn: 80f),
            B("MP_UW_Kelp",  17f, 3f, turn: 160f, chance: 0.7f),
            B("MP_UW_CoralTeal", 4f, -13f),
            B("MP_UW_CoralPink", -9f, -14f, turn: 90f, chance: 0.8f),
            B("MP_UW_CoralBlue", 9f, 10f, turn: 180f, chance: 0.8f),
            B("MP_UW_CoralPink", 14f, -4f, turn: 270f, chance: 0.6f),
            B("MP_UW_Mushrooms", -4f, 13f, turn: 30f),
            B("MP_UW_Mushrooms", 10f, -8f, turn: 210f, chance: 0.7f),

            B("MP_UW_Stairs",   0f,  2f, turn: 180f, fallback: "MP_UW_Rocks"),
            B("MP_UW_Plinth",   4f,  5f, turn: 20f, chance: 0.8f, fallback: "MP_UW_Rocks"),
            B("MP_UW_ColumnTall", -4f, -6f, turn: 60f, chance: 0.8f, fallback: "MP_UW_Column"),
            B("MP_UW_WallBroken", 8f, -14f, turn: 300f, chance: 0.8f, fallback: "MP_UW_Wall"),
            B("MP_UW_GiantShell", -8f, -4f, turn: 120f, chance: 0.6f, fallback: "MP_UW_Shells"),
            B("MP_UW_Anchor",  16f, 8f, turn: 40f, chance: 0.6f, fallback: "MP_UW_Chain"),
            B("MP_UW_ShipRibs", -14f, 7f, turn: 150f, chance: 0.6f, fallback: "MP_UW_Wreck"),
            B("MP_UW_KelpTall", 15f, -5f, chance: 0.8f, fallback: "MP_UW_Kelp"),
            B("MP_UW_KelpTall", -12f, -10f, turn: 90f, chance: 0.7f, fallback: "MP_UW_Kelp"),
            B("MP_UW_KelpBroad", 2f, 11f, chance: 0.8f, fallback: "MP_UW_Kelp"),
            B("MP_UW_KelpBroad", -7f, 0f, turn: 200f, chance: 0.7f, fallback: "MP_UW_Kelp"),

            B("MP_UW_Lantern",   0f, -9f, y: 3.2f, snap: false),
            B("MP_UW_Lantern",   0f,  3f, turn: 90f, chance: 0.8f, y: 2.6f, snap: false),
            B("MP_UW_FishSchool", 0f, 0f, y: 6f, snap: false),
            B("MP_UW_FishSchool", -9f, -6f, chance: 0.6f, y: 4f, snap: false),
            B("MP_UW_Rays",       0f, 0f, chance: 0.8f, y: 9f, snap: false),

            B("MP_UW_WreckChest", 1.5f, 9f, turn: 200f),
            B("MP_UW_WreckChest",  13f, -8f, turn: 60f, chance: 0.7f),
            B("MP_UW_PickPearl",   -5f,  5f, turn: 40f, chance: 0.8f),
            B("MP_UW_PickPearl",    8f,  2f, turn: 160f, chance: 0.6f),
            B("MP_UW_PickCoral",  -11f, -10f),
            B("MP_UW_PickCoral",   12f,  9f, turn: 120f, chance: 0.7f),
            B("MP_UW_PickSeaGlass", 3f, -5f),
            B("MP_UW_PickSeaGlass", -8f, 9f, turn: 200f, chance: 0.7f),
            B("MP_UW_OreSpot",   -11f,  4f, chance: 0.8f),
            B("MP_UW_OreSpot",    10f, -13f, chance: 0.6f)
        };

        /// <summary>
        /// The market layout; the merchant stands 1.6 behind the stall, on the same line and turn.
        /// </summary>
        private static readonly Bit[] Market =
        {
            B("MP_UW_Stall", 0f, 3f, turn: 180f),
            B("MP_UW_Merchant", 0f, 4.6f, turn: 180f),
            B("MP_UW_Arch", 0f, -7f),
            B("MP_UW_Column",  6f, -1f, turn: 30f),
            B("MP_UW_Column", -6f,  0f, turn: 110f, chance: 0.7f),
            B("MP_UW_Wall",   -9f,  5f, turn: 260f, chance: 0.7f),
            B("MP_UW_Rocks",  10f,  6f),
            B("MP_UW_Kelp", -10f, -6f),
            B("MP_UW_Kelp",  11f, -4f, turn: 120f),
            B("MP_UW_Kelp",  -5f, 10f, turn: 220f, chance: 0.7f),
            B("MP_UW_CoralTeal", 7f, -9f),
            B("MP_UW_CoralPink", -8f, -10f, turn: 90f, chance: 0.8f),
            B("MP_UW_Mushrooms", 5f, 9f, turn: 30f),
            B("MP_UW_Lantern",   0f, -7f, y: 3.2f, snap: false),
            B("MP_UW_FishSchool", 0f, 0f, y: 5f, snap: false),
            B("MP_UW_PickPearl",  -4f, -3f, turn: 40f, chance: 0.8f),
            B("MP_UW_PickSeaGlass", 6f, -5f, chance: 0.8f)
        };

        /// <summary>
        /// If MP_UW_Wreck is not registered, the first piece falls back to the stock shipwreck's
        /// bottom boards. Stock pieces without a fallback are simply skipped when not found.
        /// </summary>
        private static readonly Bit[] Wreck =
        {
            B("MP_UW_Wreck", 0f, 0f, fallback: "shipwreck_karve_bottomboards"),
            // Pieces of the stock shipwreck, each on a chance.
            B("shipwreck_karve_bow",       0.5f,  4.5f, turn: 10f,  chance: 0.6f),
            B("shipwreck_karve_stern",    -0.5f, -4.5f, turn: 190f, chance: 0.6f),
            B("shipwreck_karve_dragonhead", 3f,  6f,    turn: 40f,  chance: 0.5f),
            B("MP_UW_WreckChest", 1.6f, -1f, turn: 80f),
            B("MP_UW_WreckChest", -2.5f, 3f, turn: 250f, chance: 0.4f),
            B("MP_UW_Kelp", -5f, 2f, chance: 0.8f),
            B("MP_UW_Kelp",  5f, -3f, turn: 90f, chance: 0.6f),
            B("MP_UW_Rocks",  6f,  4f, turn: 30f, chance: 0.6f),
            B("MP_UW_PickSeaGlass", -3f, -5f),
            B("MP_UW_PickPearl", 4f, 1f, turn: 0f, chance: 0.5f),
            B("MP_UW_OreSpot", 5f, -5f, chance: 0.7f),
            B("MP_UW_FishSchool", 0f, 0f, y: 4f, chance: 0.7f, snap: false)
        };

        /// <summary>
        /// Eleven kelp pieces ringing the centre, with outer ones on lower chances, plus rocks,
        /// pickups, one ore spot and a floating fish school.
        /// </summary>
        private static readonly Bit[] Kelp =
        {
            B("MP_UW_Kelp", 0f, 0f),
            B("MP_UW_Kelp", 3.5f, 2f, turn: 40f),
            B("MP_UW_Kelp", -3f, 3f, turn: 80f),
            B("MP_UW_Kelp", 2f, -4f, turn: 120f),
            B("MP_UW_Kelp", -4f, -3f, turn: 160f),
            B("MP_UW_Kelp", 7f, -1f, turn: 200f, chance: 0.8f),
            B("MP_UW_Kelp", -7f, 1f, turn: 240f, chance: 0.8f),
            B("MP_UW_Kelp", 1f, 7f, turn: 280f, chance: 0.8f),
            B("MP_UW_Kelp", -2f, -8f, turn: 320f, chance: 0.7f),
            B("MP_UW_Kelp",  9f,  6f, turn: 10f,  chance: 0.6f),
            B("MP_UW_Kelp", -9f, -7f, turn: 50f,  chance: 0.6f),
            B("MP_UW_Rocks", 5f, 5f, chance: 0.7f),
            B("MP_UW_Rocks", -6f, 6f, turn: 90f, chance: 0.5f),
            B("MP_UW_PickSeaGlass", 1f, 2f),
            B("MP_UW_PickSeaGlass", -5f, -1f, chance: 0.7f),
            B("MP_UW_PickSeaGlass", 6f, -6f, chance: 0.5f),
            B("MP_UW_PickPearl", -1f, -5f, chance: 0.5f),
            B("MP_UW_OreSpot", -6f, 4f, chance: 0.6f),
            B("MP_UW_FishSchool", 0f, 0f, y: 3f, chance: 0.8f, snap: false)
        };

        /// <summary>
        /// The coral field, which is also the plan for any spot name Plan does not match.
        /// </summary>
        private static readonly Bit[] Coral =
        {
            B("MP_UW_PickCoral", 0f, 0f),
            B("MP_UW_PickCoral", 4f, 3f, turn: 60f),
            B("MP_UW_PickCoral", -4f, 2f, turn: 120f),
            B("MP_UW_PickCoral", 1f, -5f, turn: 180f, chance: 0.8f),
            B("MP_UW_PickCoral", -6f, -4f, turn: 240f, chance: 0.7f),
            B("MP_UW_PickCoral", 7f, -3f, turn: 300f, chance: 0.6f),
            B("MP_UW_CoralTeal", 2f, 6f, chance: 0.9f),
            B("MP_UW_CoralPink", -3f, 7f, turn: 90f, chance: 0.9f),
            B("MP_UW_CoralBlue", 6f, 1f, turn: 180f, chance: 0.8f),
            B("MP_UW_CoralTeal", -7f, -1f, turn: 270f, chance: 0.8f),
            B("MP_UW_CoralPink", 3f, -8f, turn: 45f, chance: 0.7f),
            B("MP_UW_Mushrooms", -1f, 4f, chance: 0.6f),
            B("MP_UW_Rocks", -5f, 6f, turn: 30f, chance: 0.7f),
            B("MP_UW_PickPearl", 2f, 2f, chance: 0.6f),
            B("MP_UW_PickSeaGlass", -2f, -2f, chance: 0.5f),
            B("MP_UW_OreSpot", -3f, -7f, chance: 0.8f),
            B("MP_UW_OreSpot", 5f, 6f, chance: 0.6f),
            B("MP_UW_FishSchool", 0f, 0f, y: 3f, chance: 0.8f, snap: false)
        };

        /// <summary>
        /// What each site is made of, and the prefabs it cannot be built without.
        /// </summary>
        private static Bit[] Plan(string name, out string[] needs)
        {
            // Any name other than the four listed gets the coral plan and needs MP_UW_PickCoral,
            // just as Id maps it to "uwcoral".
            switch (name)
            {
                case "MP_UW_SunkenTown":
                    needs = new[] { "MP_UW_Hall", "MP_UW_Arch", "MP_UW_WreckChest" };
                    return Town;
                case "MP_UW_SunkenMarket":
                    needs = new[] { "MP_UW_Merchant", "MP_UW_Stall", "MP_UW_Arch" };
                    return Market;
                case "MP_UW_SeaWreck":
                    needs = new[] { "MP_UW_WreckChest" };
                    return Wreck;
                case "MP_UW_KelpField":
                    needs = new[] { "MP_UW_Kelp" };
                    return Kelp;
                default:
                    needs = new[] { "MP_UW_PickCoral" };
                    return Coral;
            }
        }

        /// <summary>
        /// Registers the sites once the vanilla locations are available, and hands each site to
        /// the old places list, where it only counts while the underwater world is on.
        /// </summary>
        internal static void Init()
        {
            // The flag is set before hooking, so even a re-entrant call cannot add a second
            // handler.
            if (_hooked) return;
            _hooked = true;
            // Building waits for this event because Build looks up prefabs and creates location
            // containers through the managers.
            ZoneManager.OnVanillaLocationsAvailable += Register;

            // Names is filled here, before any building, so IsSite and the placement prefix know
            // every site even if its build later fails.
            foreach (UnderwaterGearMath.Spot s in UnderwaterGearMath.Spots)
            {
                Names.Add(s.Name);
                string id = Id(s.Name);
                // The condition is a lambda, so it reads UnderwaterGear.On each time it is asked,
                // not once here. Substring(2) drops the leading "uw", so "uwtown" gives the key
                // "uw_loc_kind_town".
                OldPlaces.Add(id, s.Name, () => UnderwaterGear.On, 0, 1, 40f, Heightmap.Biome.Ocean, s.Radius, "uw_loc_kind_" + id.Substring(2), null);
            }
        }

        /// <summary>
        /// False for null and for any name Init did not add.
        /// </summary>
        internal static bool IsSite(string name)
        {
            return name != null && Names.Contains(name);
        }

        /// <summary>
        /// Short ids for the sites; any unknown name falls to "uwcoral".
        /// </summary>
        internal static string Id(string name)
        {
            switch (name)
            {
                case "MP_UW_SunkenTown": return "uwtown";
                case "MP_UW_SunkenMarket": return "uwmarket";
                case "MP_UW_SeaWreck": return "uwwreck";
                case "MP_UW_KelpField": return "uwkelp";
                default: return "uwcoral";
            }
        }

        private static void Register()
        {
            if (_registered) return;
            _registered = true;

            // Successfully built names and the left-out ones with their reasons, joined into one
            // summary line below.
            List<string> placed = new List<string>();
            List<string> left = new List<string>();
            foreach (UnderwaterGearMath.Spot s in UnderwaterGearMath.Spots)
            {
                // One spot throwing does not stop the rest. A thrown spot is only warned about and
                // appears in neither list of the summary.
                try
                {
                    if (Build(s, out string why)) placed.Add(s.Name);
                    else left.Add(s.Name + " (needs " + why + ")");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Underwater places could not build " + s.Name + ", so it is left out. " + e.Message);
                }
            }

            Plugin.Log.LogInfo("Underwater places: built " + string.Join(", ", placed.ToArray())
                               + (left.Count > 0 ? "; left out " + string.Join(", ", left.ToArray()) : "")
                               + ". They only appear with Underwater world on.");
        }

        /// <summary>
        /// Returns true when the site was added. On false, missing names what was lacking, and
        /// Register prints it as "needs ...".
        /// </summary>
        private static bool Build(UnderwaterGearMath.Spot spot, out string missing)
        {
            missing = "";

            // A spot that Spread rejects is left out before any prefab is looked up.
            if (!UnderwaterGearMath.Spread(spot)) { missing = "sane numbers"; return false; }

            Bit[] bits = Plan(spot.Name, out string[] needs);
            // All required prefabs are checked before the container is created, so a site lacking
            // one is left out whole instead of being built without its centrepiece.
            foreach (string p in needs)
            {
                if (PrefabManager.Instance.GetPrefab(p) == null) { missing = p; return false; }
            }

            GameObject anchor = ZoneManager.Instance.CreateLocationContainer(spot.Name);
            if (anchor == null) { missing = "a location container"; return false; }

            int made = 0;
            foreach (Bit bit in bits)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(bit.Prefab);
                // The fallback is only tried when the named prefab is missing. If neither exists
                // the piece is skipped, and the site is still built.
                if (prefab == null && bit.Fallback != null) prefab = PrefabManager.Instance.GetPrefab(bit.Fallback);
                if (prefab == null) continue;

                GameObject piece = UnityEngine.Object.Instantiate(prefab, anchor.transform);
                // Replaces the "(Clone)" suffix Instantiate adds. When the fallback was used, the
                // piece carries the fallback's name.
                piece.name = prefab.name;
                piece.transform.localPosition = new Vector3(bit.X, bit.Y, bit.Z);
                piece.transform.localRotation = Quaternion.Euler(0f, bit.Turn, 0f);
                // Prefabs that already carry SnapToGround are not given a second one.
                if (bit.Snap && piece.GetComponent<SnapToGround>() == null) piece.AddComponent<SnapToGround>();
                // RandomSpawn takes its chance as a percentage.
                if (bit.Chance < 1f) piece.AddComponent<RandomSpawn>().m_chanceToSpawn = bit.Chance * 100f;
                // Counts pieces instantiated, whether or not they later survive their chance; only
                // used in the detail log.
                made++;
                // Compares the planned name, not the prefab used; ore spots have no fallback, so
                // the two agree.
                if (bit.Prefab == "MP_UW_OreSpot") OreSpots++;
            }

            // The market shares the town's group, so the two are kept apart as similar sites.
            LocationConfig config = new LocationConfig
            {
                Biome = Heightmap.Biome.Ocean,
                Quantity = spot.Quantity,
                MinDistance = spot.MinDistance,
                MaxDistance = 9800f,
                MinDistanceFromSimilar = spot.Apart,
                ExteriorRadius = spot.Radius,
                ClearArea = false,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 6f,
                MinAltitude = spot.Deepest,
                MaxAltitude = spot.Shallowest,
                InForest = false,
                Group = spot.Name == "MP_UW_SunkenMarket" ? "MP_UW_SunkenTown" : spot.Name,
                IconAlways = false,
                IconPlaced = false,
            };

            CustomLocation location = new CustomLocation(anchor, fixReference: false, config);
            if (location.Location != null)
            {
                // Location is checked for null before turning random damage off on the placed
                // pieces.
                location.Location.m_applyRandomDamage = false;
            }

            // False here means the manager refused the location, which the log reports as lacking
            // a free name.
            if (!ZoneManager.Instance.AddCustomLocation(location))
            {
                missing = "a free location name";
                return false;
            }
            // Altitudes under the sea are negative, so they are negated for the log: Shallowest
            // -20 and Deepest -60 would print "20 to 60 m".
            Plugin.Detail($"Underwater places: {spot.Name} from {made} parts, {spot.Quantity} per world, {spot.Apart} m apart, {-spot.Shallowest} to {-spot.Deepest} m under the sea.");
            return true;
        }

        /// <summary>
        /// Lets a zone place one of these sites only while the underwater world is on. Every
        /// other location, and a site already placed, goes through as usual.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static bool OnlyWhenOn(ZoneSystem __instance, Vector2s zoneID)
        {
            // Returning true runs the game's own PlaceLocations. Any zone without an instance, one
            // already placed or one with no location is passed through untouched.
            if (Names.Count == 0
                || __instance == null
                || !__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance loc)
                || loc.m_placed
                || loc.m_location == null)
                return true;

            // Locations that are not these sites always go through; a null prefab name is compared
            // as an empty string.
            if (!Names.Contains(loc.m_location.m_prefabName ?? "")) return true;

            // With the world off this returns false and skips PlaceLocations for the zone, so the
            // instance stays unplaced and is tried again on a later call.
            return UnderwaterGear.On;
        }

        /// <summary>
        /// One planned piece of a site, read only by Build.
        /// </summary>
        private sealed class Bit
        {
            internal string Prefab;
            internal string Fallback;
            internal float X;
            internal float Y;
            internal float Z;
            internal float Turn;
            /// <summary>
            /// These defaults match B's, so a Bit made directly still always spawns and snaps to
            /// the floor.
            /// </summary>
            internal float Chance = 1f;
            internal bool Snap = true;
        }
    }
}
