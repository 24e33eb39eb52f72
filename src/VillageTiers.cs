using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    ///  Village sizes chosen by how dangerous the land is: hamlets, villages, towns and strongholds.
    ///  The size sets how many foes come and how strong they are, the loot and coins, the walls and
    ///  how far a raid reaches. Text is #village_tier_0 to #village_tier_3 in the language files.
    /// </summary>
    public static class VillageTiers
    {
        /************************************************************************
         *  What the mod uses, named as it is in its pack
         ************************************************************************/

        /// <summary>The location prefabs the sizes other than the plain village use.</summary>
        internal const string HamletName = "MP_VillageHamlet";
        internal const string TownName = "MP_VillageTown";

        internal const string StrongholdName = "MP_VillageStronghold";

        internal const float DockReach = 36f;

        internal static Synced<bool> Enabled;

        private static readonly Dictionary<string, float> Dangers =
            new Dictionary<string, float>(StringComparer.Ordinal);

        private static WorldGenerator _dangerFor;

        private static int _synced = -1;

        internal static bool On => Enabled != null && Enabled.Value && Village.On;

        /// <summary>New world, new danger map.</summary>
        internal static void Reset()
        {
            Dangers.Clear();
            _dangerFor = null;
            _synced = -1;
        }

        /************************************************************************
         *  Where the size comes from
         ************************************************************************/

        /// <summary>
        ///  How dangerous the land is at a point, from its biome and its distance from the middle of
        ///  the world. Cached per world, keyed by site.
        /// </summary>
        public static float DangerOf(Vector3 position)
        {
            WorldGenerator generator = WorldGenerator.instance;
            // With no world the biome is taken as 0 and only the distance from the middle counts,
            // and nothing is cached.
            if (generator == null)
                return VillageTierMath.Danger(0, Utils.LengthXZ(position), WorldShape.Layout);
            // A different generator means a different world, so the cache is dropped rather than
            // mixed across worlds.
            if (!ReferenceEquals(generator, _dangerFor))
            {
                _dangerFor = generator;
                Dangers.Clear();
            }

            // Cached by site key, so every point that falls in the same site shares one danger.
            string key = VillageSite.KeyOf(position);
            if (Dangers.TryGetValue(key, out float cached))
                return cached;
            // Keep the cache from growing without bound.
            if (Dangers.Count > 4096)
                Dangers.Clear();

            // Danger is worked out from the biome number and the flat XZ distance from the middle,
            // so height plays no part.
            float danger = VillageTierMath.Danger((int)generator.GetBiome(position), Utils.LengthXZ(position),
                WorldShape.Layout);
            Dangers[key] = danger;
            return danger;
        }

        /// <summary>The size a place gets from how dangerous the ground it is on is.</summary>
        public static VillageTier TierOf(Vector3 position) => VillageTierMath.TierOf(DangerOf(position));

        /// <summary>The location prefab a tier uses.</summary>
        internal static string NameOf(VillageTier tier)
        {
            switch (tier)
            {
                case VillageTier.Hamlet: return HamletName;
                case VillageTier.Town: return TownName;
                case VillageTier.Stronghold: return StrongholdName;
                default: return "MP_Village";
            }
        }

        /// <summary>Any of the tier locations, by name or as part of a place's grown name.</summary>
        internal static bool IsTierLocation(string location)
        {
            // The grown name is cut back to its base first, so a styled variant of a tier location
            // still counts as that tier.
            location = VillageStyleMath.BaseOf(location);
            return location == HamletName || location == TownName || location == StrongholdName;
        }

        internal static int TierOfLocation(string location)
        {
            string name = VillageStyleMath.BaseOf(location);
            switch (name)
            {
                case HamletName: return (int)VillageTier.Hamlet;
                case TownName: return (int)VillageTier.Town;
                case StrongholdName: return (int)VillageTier.Stronghold;
                case "MP_Village":
                case "MP_VillageStart": return (int)VillageTier.Village;
                default:
                    // Any other name is tried as a biome village, whose size comes from its kind;
                    // -1 means the location is neither.
                    int kind = VillageBiomeMath.KindOf(location);
                    if (kind < 0)
                        return -1;
                    return VillageBiomeMath.Sizes[kind];
            }
        }

        /// <summary>Whether the place is one of the biome villages.</summary>
        private static bool Biome(VillageLife.Place place) => VillageBiomes.Holds(place);

        private static int KindOf(VillageLife.Place place) =>
            place != null && VillageBiomeMath.Valid(place.Kind) ? place.Kind : -1;

        /// <summary>What a place's tier is, the plain village when it has none.</summary>
        internal static VillageTier TierOf(VillageLife.Place place) =>
            place == null ? VillageTier.Village : place.Tier < 0 ? VillageTier.Village : (VillageTier)place.Tier;

        /// <summary>How far a location's base reaches from its middle.</summary>
        internal static float RadiusOf(string location)
        {
            // A biome kind wins over a tier, and an unknown name falls back to a 26 m radius.
            int kind = VillageBiomeMath.KindOf(location);
            if (kind >= 0)
                return VillageBiomeMath.Radii[kind];
            int tier = TierOfLocation(location);
            return tier < 0 ? 26f : VillageTierMath.Radii[tier];
        }

        /// <summary>How far a location's layout spreads from its middle.</summary>
        internal static float SpreadOf(string location)
        {
            int kind = VillageBiomeMath.KindOf(location);
            if (kind >= 0)
                return VillageBiomeMath.Spreads[kind];
            int tier = TierOfLocation(location);
            // An unknown name falls back to a 10 m spread.
            return tier < 0 ? 10f : VillageTierMath.Spreads[tier];
        }

        /// <summary>How far the walls or palisade sit from the middle.</summary>
        internal static float WallRadius(VillageLife.Place place)
        {
            int kind = KindOf(place);
            // A biome kind without walls falls through to the wall radius of its tier.
            if (VillageBiomeMath.Walled(kind))
                return VillageBiomeMath.WallRadii[kind];
            return VillageTierMath.WallRadii[VillageTierMath.Index(TierOf(place))];
        }

        /// <summary>
        ///  The furthest the village outwards sits from its middle, so a raid lands outside it rather
        ///  than on top of its own walls.
        /// </summary>
        internal static float RaidOutside(VillageLife.Place place)
        {
            int kind = KindOf(place);
            if (kind >= 0)
                return VillageBiomeMath.RaidOutside(kind);
            int index = VillageTierMath.Index(TierOf(place));
            // The larger of the base plus 4 m and the wall ring plus 6 m, so a raid lands beyond
            // both.
            return Mathf.Max(VillageTierMath.Radii[index] + 4f, VillageTierMath.WallRadii[index] + 6f);
        }

        /// <summary>Whether the place has walls of its own, which the gates depend on.</summary>
        internal static bool OwnWalls(VillageLife.Place place)
        {
            int kind = KindOf(place);
            if (kind >= 0)
                return VillageBiomeMath.Walled(kind);
            // A place has its own walls when its tier has a stone ring or when its style gives it
            // walls.
            return place != null && (place.Tier >= 0 && VillageTierMath.StoneRing((VillageTier)place.Tier)
                   || VillageStyles.OwnWalls(place));
        }

        /// <summary>How far out from its middle the village reaches.</summary>
        internal static float Reach(VillageLife.Place place)
        {
            int kind = KindOf(place);
            float radius = kind >= 0 ? VillageBiomeMath.Radii[kind] : VillageTierMath.Radii[VillageTierMath.Index(TierOf(place))];
            // Never less than 32 m; with tiers or a biome village in play the reach is the radius
            // plus 40 m, otherwise only plus 2 m. For example a 20 m radius gives 60 m with tiers
            // on and 32 m with them off.
            return Mathf.Max(32f, radius + (On || Biome(place) ? 40f : 2f));
        }

        /// <summary>Whether a saved place still matches the land it stands on, now that more than one size exists.</summary>
        internal static bool Matches(string location, Vector3 centre)
        {
            // With tiers off, the start village and biome villages always match; so does any name
            // that is not a tier location.
            if (!On || location == "MP_VillageStart" || VillageBiomes.IsBiomeLocation(location))
                return true;
            int tier = TierOfLocation(location);
            return tier < 0 || VillageTierMath.Fits((VillageTier)tier, DangerOf(centre));
        }

        /// <summary>The biome the plain village location had before the tiers changed it.</summary>
        private static Heightmap.Biome _villageBiome = Heightmap.Biome.Meadows;
        private static bool _villageBiomeKnown;

        internal static void Remember(Heightmap.Biome villageBiome)
        {
            _villageBiome = villageBiome;
            _villageBiomeKnown = true;
        }

        internal static Heightmap.Biome BiomeOf(VillageTier tier) => (Heightmap.Biome)VillageTierMath.Biomes(tier);

        internal static int Want(VillageTier tier)
        {
            // Rarity is held between 0 and 200 before the quantity is worked out, and a missing
            // setting counts as 0.
            int rarity = Mathf.Clamp(Village.Rarity is { Value: var value } ? value : 0, 0, 200);
            return VillageTierMath.Quantity(tier, rarity);
        }

        /// <summary>
        ///  Pushes the setting into the game's location table: the quantity of each tier location and
        ///  the biome of the plain village. Does nothing when neither the setting nor the rarity changed.
        /// </summary>
        internal static void Sync()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
                return;
            int master = On ? 1 : 0;
            int rarity = Village.Rarity is { Value: var value } ? value : 0;
            // The setting and the rarity are packed into one number so a change to either forces a
            // fresh push; rarity is not clamped here, so a rarity of 100000 or more could collide
            // with the other setting's value.
            int combined = master * 100000 + rarity;
            // The first call always runs, since _synced starts at -1 and Reset puts it back there.
            if (combined == _synced)
                return;
            _synced = combined;

            int changed = 0;
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                if (location == null)
                    continue;
                string name = location.m_prefabName ?? "";
                if (IsTierLocation(name))
                {
                    // When the setting is off every tier location gets a quantity of 0, so new
                    // land places none of them while places already saved stay.
                    int want = master == 1 ? Want((VillageTier)TierOfLocation(name)) : 0;
                    if (location.m_quantity != want)
                    {
                        location.m_quantity = want;
                        changed++;
                    }
                }
                else if (name == "MP_Village" && _villageBiomeKnown)
                {
                    // With the setting off the plain village gets back the biome remembered by
                    // Remember; this branch is skipped until that has been called, so the biome is
                    // never overwritten with the Meadows default.
                    Heightmap.Biome want = master == 1 ? BiomeOf(VillageTier.Village) : _villageBiome;
                    if (location.m_biome != want)
                    {
                        location.m_biome = want;
                        changed++;
                    }
                }
            }

            if (changed > 0)
                Plugin.Log.LogInfo("Village tiers " + (master == 1 ? "on" : "off") + ": " +
                                   (master == 1
                                       ? "new land gets hamlets, villages, towns and strongholds by danger ("
                                         + Want(VillageTier.Hamlet) + ", " + Want(VillageTier.Village)
                                         + ", " + Want(VillageTier.Town) + " and " +
                                         Want(VillageTier.Stronghold) + " to place)."
                                       : "only the villages of before are placed in new land."));
        }

        /// <summary>
        ///  How many foes a place gets, by its biome kind when it is a biome village and by its size
        ///  and danger otherwise; unchanged when neither applies.
        /// </summary>
        internal static int Count(VillageLife.Place place, int count)
        {
            // Nothing changes when neither tiers nor a biome village apply, or when there is no
            // place.
            if (!On && !Biome(place) || place == null)
                return count;
            return Biome(place)
                ? VillageBiomeMath.Count(place.Kind, count, 16)
                : VillageTierMath.Count(TierOf(place), DangerOf(place.Centre), count);
        }

        /// <summary>How strong a place's foes are, unchanged when neither setting applies.</summary>
        internal static int Strength(VillageLife.Place place, int tier)
        {
            if (!On && !Biome(place) || place == null)
                return tier;
            return Biome(place)
                ? VillageBiomeMath.Strength(place.Kind, tier, 5)
                : VillageTierMath.Strength(TierOf(place), tier, 5);
        }

        /// <summary>What a place is worth defending with, and 0 when nothing is on for it at all.</summary>
        internal static float Defence(VillageLife.Place place)
        {
            return (On || Biome(place)) && place != null
                ? VillageTierMath.Defence(TierOf(place), DangerOf(place.Centre))
                : 0f;
        }

        /// <summary>Whether the place gets its stone or log ring, by its own size or by using Village's walls.</summary>
        internal static bool Walled(VillageLife.Place place) =>
            (On || Biome(place) || VillageStyles.Holds(place)) && OwnWalls(place);

        /// <summary>The seat rank of a place's size, 0 when nothing is on for it.</summary>
        internal static int SeatRank(VillageLife.Place place)
        {
            return (On || Biome(place)) && place != null ? VillageTierMath.SeatRank(TierOf(place)) : 0;
        }

        /// <summary>Used by the chest scatter, with nothing added when both are off.</summary>
        internal static int Loot(VillageLife.Place place, int count)
        {
            return (On || Biome(place)) && place != null ? VillageTierMath.Loot(TierOf(place), count) : count;
        }

        internal static int LootTier(VillageLife.Place place, int tier)
        {
            // The loot tier is capped at 6.
            return (On || Biome(place)) && place != null ? VillageTierMath.LootTier(TierOf(place), tier, 6) : tier;
        }

        internal static int Coins(VillageLife.Place place, int share)
        {
            return (On || Biome(place)) && place != null ? VillageTierMath.Coins(TierOf(place), share) : share;
        }

        /// <summary>How far from the place a raid is aimed.</summary>
        internal static float RaidDistance(VillageLife.Place place, float now)
        {
            // A biome village's raid is never aimed closer than the outside of its own ring.
            if (Biome(place))
                return Mathf.Max(now, RaidOutside(place));
            return On && place != null ? VillageTierMath.RaidDistance(TierOf(place), now) : now;
        }

        /// <summary>
        ///  The prefabs a village's foes are drawn from, one list per biome, with the strongest last.
        /// </summary>
        internal static readonly string[] Meadows = { "Greyling", "Greyling", "Skeleton", "Greydwarf" };

        internal static readonly string[] BlackForest =
            { "Greydwarf", "Greydwarf", "Greydwarf_Shaman", "Skeleton", "Greydwarf_Elite" };

        internal static readonly string[] Swamp = { "Draugr", "Draugr", "Draugr_Ranged", "Blob", "Draugr_Elite" };
        internal static readonly string[] Mountain = { "Wolf", "Wolf", "Ulv", "Draugr", "Fenring" };
        internal static readonly string[] Plains = { "Goblin", "Goblin", "GoblinArcher", "GoblinShaman", "GoblinBrute" };
        internal static readonly string[] Mistlands = { "Seeker", "Seeker", "SeekerSoldier", "SeekerBrute" };
        internal static readonly string[] Ashlands = { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Melee" };

        /// <summary>The foe list of the biome at a point, the meadows' when there is no world.</summary>
        internal static string[] FoesOf(Vector3 at)
        {
            switch (WorldGenerator.instance != null
                        ? WorldGenerator.instance.GetBiome(at)
                        : Heightmap.Biome.Meadows)
            {
                case Heightmap.Biome.BlackForest: return BlackForest;
                // Ocean borrows the swamp list.
                case Heightmap.Biome.Swamp: case Heightmap.Biome.Ocean: return Swamp;
                case Heightmap.Biome.Mountain: return Mountain;
                case Heightmap.Biome.Plains: return Plains;
                case Heightmap.Biome.Mistlands: return Mistlands;
                // The deep north uses the biome villages' own north list only while they are on,
                // and the ashlands list otherwise.
                case Heightmap.Biome.DeepNorth: return VillageBiomes.On ? VillageBiomes.North : Ashlands;
                case Heightmap.Biome.AshLands: return Ashlands;
                default: return Meadows;
            }
        }

        /// <summary>The last and strongest foe of the biome at a point.</summary>
        internal static string ChampionOf(Vector3 at)
        {
            string[] list = FoesOf(at);
            // The champion is always the last entry, so each list keeps its strongest foe last.
            return list[list.Length - 1];
        }

        /// <summary>
        ///  The prefab a foe near a village is drawn from. Null when neither setting is on, when no
        ///  village is near, or when the prefab does not exist, which leaves the choice to the old foes.
        /// </summary>
        public static string Foe(Vector3 centre, bool champion)
        {
            if (!On && !VillageBiomes.On || ZNetScene.instance == null)
                return null;
            VillageLife.Place place = VillageLife.Near(centre, 96f);
            if (place == null || !On && !Biome(place))
                return null;
            string[] list = FoesOf(place.Centre);
            // An ordinary foe is drawn from every entry but the last, so the champion is kept for
            // champion spawns; Max keeps a list of one from giving an empty range.
            string prefab = champion
                ? list[list.Length - 1]
                : list[UnityEngine.Random.Range(0, Mathf.Max(1, list.Length - 1))];
            // The prefab is checked against the scene, since a list name may not exist in this
            // game.
            if (ZNetScene.instance.GetPrefab(prefab) != null)
                return prefab;
            // Each missing prefab is reported only once.
            if (Missing.Add(prefab))
                Plugin.Log.LogWarning(
                    $"Village tiers have no creature called '{prefab}', so the old foes come instead.");
            return null;
        }

        /// <summary>
        ///  Gives a garrison foe of a village the stars its danger says, and for a biome village the
        ///  stars its biome rule says. Never lowers a foe's level.
        /// </summary>
        public static void Raise(GameObject fighter, Vector3 centre, bool champion, bool garrison)
        {
            if (!garrison || (!On && !VillageBiomes.On) || fighter == null)
                return;
            VillageLife.Place place = VillageLife.Near(centre, 96f);
            Character character = fighter.GetComponent<Character>();
            if (place == null || character == null || !On && !Biome(place))
                return;
            int stars = VillageTierMath.Stars(DangerOf(place.Centre), UnityEngine.Random.value, champion);
            if (Biome(place))
                stars = VillageBiomeMath.Stars(place.Kind, stars, champion, Sieges.BossesBeaten());
            // A foe already at or above the wanted level is left as it is.
            if (stars <= character.GetLevel())
                return;
            try
            {
                character.SetLevel(stars);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"A village foe could not be given its stars, so it fights at the " +
                                      $"level it was born with: {exception.Message}");
            }
        }

        /// <summary>
        ///  Shuts or opens the gates and doors in the wall ring of a place that has walls of its own.
        /// </summary>
        internal static void Gate(VillageLife.Place place, bool open)
        {
            if (!OwnWalls(place) || ZDOMan.instance == null)
                return;
            // Gates and doors are matched by the stable hash of their prefab names, as saved in
            // their ZDOs.
            int pole = "wood_gate".GetStableHashCode();
            int door = "wood_door".GetStableHashCode();
            float radius = WallRadius(place);
            List<ZDO> zdos = new List<ZDO>();
            // Only objects in the zone holding the centre and its neighbours are searched, so wall
            // pieces further out are missed.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Centre), new SimulationDistance(1, 0, false),
                zdos, null);
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || zdo.GetPrefab() != pole && zdo.GetPrefab() != door)
                    continue;
                float run = Utils.DistanceXZ(zdo.GetPosition(), place.Centre);
                // Only pieces within 3 m either side of the wall ring count, so doors of houses
                // inside are not touched.
                if (run < radius - 3f || run > radius + 3f)
                    continue;
                // Taking ownership first lets this session's state write stick.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_state, open ? 1 : 0);
                Plugin.Log.LogInfo("The stronghold gate at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                                   Mathf.RoundToInt(place.Centre.z) + " is " + (open
                                       ? "open again."
                                       : "shut for the assault."));
            }
        }

        /// <summary>
        ///  Adds a watchtower beside a plain village and, where there is water near, a dock out over
        ///  it. Returns how many pieces were placed; a failure only skips the rest this time.
        /// </summary>
        internal static int Dress(VillageLife.Place place, Vector3 origin, float yaw, int mark)
        {
            // The start village never gets extras.
            if (place == null || place.Start || !On && !Biome(place))
                return 0;
            int added = 0;
            try
            {
                // Only a plain village that is not a biome village gets the watchtower, and only
                // with tiers on; the dock is tried for every place that gets here.
                if (On && place.Tier == (int)VillageTier.Village && KindOf(place) < 0)
                    added += Lookout(place, origin, yaw, mark);
                added += Dock(place, origin, mark);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                                      Mathf.RoundToInt(place.Centre.z) + " could not get its watchtower or dock " +
                                      "this time: " + exception.Message);
            }

            return added;
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && Missing.Add(name))
                Plugin.Log.LogWarning("Village tiers have no piece called '" + name + "', so that part is left out.");
            return prefab;
        }

        /// <summary>One piece rotated to the bearing the rest of its village is at, placed where its own point should go.</summary>
        private static bool Put(string name, Vector3 at, float yaw, bool upright, int mark)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null)
                return false;

            List<Vector3> snaps = Village.Snaps(prefab);
            Quaternion rotation;
            Vector3 part;
            if (upright)
            {
                // An upright piece is turned so its snap points face the yaw, and is placed by its
                // edge anchor.
                rotation = Quaternion.Euler(0, yaw - Village.Bearing(snaps), 0);
                part = snaps.Count > 0 ? Village.Edge(snaps, true) : Vector3.zero;
            }
            else
            {
                // A flat piece is placed by the middle of its snap points, so it sits centred on
                // the point given.
                rotation = Quaternion.Euler(0, yaw, 0);
                part = Vector3.zero;
                foreach (Vector3 anchor in snaps)
                    part += anchor;
                part = snaps.Count > 0 ? part / snaps.Count : Vector3.zero;
            }

            // Every piece is stamped with the mark so it can be told apart from pieces players
            // build.
            return VillageLife.Place3(name, at - rotation * part, rotation,
                zdo => zdo.Set("MP_VillageDress", mark));
        }

        /// <summary>How tall a thrown piece comes out, from its lowest anchor to its highest.</summary>
        private static float Tall(string name)
        {
            List<Vector3> snaps = Village.Snaps(Prefab(name));
            if (snaps.Count == 0)
                return 2f;
            float low = snaps[0].y;
            float high = snaps[0].y;
            foreach (Vector3 anchor in snaps)
            {
                low = Mathf.Min(low, anchor.y);
                high = Mathf.Max(high, anchor.y);
            }

            // A span under half a metre is taken as unreliable and read as 2 m.
            return high - low >= 0.5f ? high - low : 2f;
        }

        /// <summary>
        ///  A watchtower to one side behind the village: four posts stacked to about four metres, a
        ///  floor on top, half walls round its edges and a torch.
        /// </summary>
        private static int Lookout(VillageLife.Place place, Vector3 origin, float yaw, int mark)
        {
            // The side is chosen from the village's seed, so the same village always gets the
            // tower on the same side.
            float flank = VillageLore.Pick(VillageLooks.SeedOf(place), 46u, 2) == 0 ? 11.5f : -11.5f;
            Quaternion rotation = Quaternion.Euler(0, yaw, 0);
            Vector3 at = origin + rotation * new Vector3(flank, 0, -11.5f);

            float wall = Tall("wood_pole2");
            // Enough posts to reach 4 m; the small subtraction stops an exact fit from adding a
            // storey. With 2 m posts that is two storeys and the floor at 4 m.
            int storeys = Mathf.Max(1, Mathf.CeilToInt(4f / wall - 0.01f));
            float floor = wall * storeys;

            int built = 0;
            // One post stack at each of the four corners, a metre out on each axis.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    for (int storey = 0; storey < storeys; storey++)
                        built += Put("wood_pole2", at + rotation * new Vector3(x, storey * wall, z), yaw, true, mark)
                            ? 1
                            : 0;
                }
            }

            built += Put("wood_floor", at + new Vector3(0, floor, 0), yaw, false, mark) ? 1 : 0;

            built += Put("wood_wall_half", at + rotation * new Vector3(0, floor, 1), yaw, true, mark) ? 1 : 0;
            built += Put("wood_wall_half", at + rotation * new Vector3(0, floor, -1), yaw, true, mark) ? 1 : 0;
            // The side walls are turned 90 degrees to run across the other two.
            built += Put("wood_wall_half", at + rotation * new Vector3(1, floor, 0), yaw + 90, true, mark) ? 1 : 0;
            built += Put("wood_wall_half", at + rotation * new Vector3(-1, floor, 0), yaw + 90, true, mark) ? 1 : 0;
            built += Put("piece_groundtorch_wood", at + new Vector3(0, floor, 0), yaw, false, mark) ? 1 : 0;
            return built;
        }

        /// <summary>
        ///  A run of planks from the village's edge out toward the nearest water found on sixteen
        ///  bearings, on posts where the ground drops away, with two end posts and a torch.
        /// </summary>
        private static int Dock(VillageLife.Place place, Vector3 origin, int mark)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
                return 0;
            float sea = VillageSite.Water;
            float ring = KindOf(place) >= 0
                ? VillageBiomeMath.Radii[KindOf(place)]
                : VillageTierMath.Radii[VillageTierMath.Index(TierOf(place))];
            float bearing = -1;
            float run = float.MaxValue;
            for (int round = 0; round < 16; round++)
            {
                float compass = round * 22.5f;
                Vector3 way = Quaternion.Euler(0, compass, 0) * Vector3.forward;
                // Each bearing is walked in 2 m steps from the ring out to DockReach less 12 m
                // past it, so the dock always has room to reach the water.
                for (float at = ring; at <= ring + DockReach - 12f; at += 2f)
                {
                    Vector3 point = origin + way * at;
                    // Water counts only where the ground is more than a metre below the water
                    // level.
                    if (generator.GetHeight(point.x, point.z) < sea - 1f)
                    {
                        // The nearest water over all sixteen bearings wins; on a tie the first
                        // bearing is kept.
                        if (at < run)
                        {
                            run = at;
                            bearing = compass;
                        }

                        break;
                    }
                }
            }

            // No water found on any bearing means no dock.
            if (bearing < 0)
                return 0;

            Quaternion turned = Quaternion.Euler(0, bearing, 0);
            Vector3 out_ = turned * Vector3.forward;
            float deck = sea + 1.2f;
            float inshore = ring;
            // Walk out a metre at a time to where the ground drops below the deck.
            for (; inshore < run; inshore++)
            {
                Vector3 beside = origin + out_ * inshore;
                if (generator.GetHeight(beside.x, beside.z) < deck)
                    break;
            }

            // The boards start a metre back toward the shore.
            inshore = Mathf.Max(ring, inshore - 1f);
            float post = Tall("wood_pole2");
            int built = 0;
            int planks = 0;
            Vector3 last = Vector3.zero;
            for (int span = 0; span < 6; span++)
            {
                // Six planks at most, 2 m apart, each centred a metre past its start.
                Vector3 at = origin + out_ * (inshore + 2f * span + 1f);
                float under = generator.GetHeight(at.x, at.z);
                float drop = deck - under;
                // Water deeper than 8 m below the deck ends the run, since posts would not reach
                // it.
                if (drop > 8f)
                    break;
                at.y = deck;
                // Where the ground is more than 0.3 m below the deck, posts are stacked down from
                // the deck to hold it.
                if (drop > 0.3f)
                {
                    // For example a 3 m drop with 2 m posts takes two posts, the lower one
                    // reaching 4 m below the deck.
                    int posts = Mathf.CeilToInt(drop / post);
                    for (int stood = 0; stood < posts; stood++)
                        built += Put("wood_pole2", new Vector3(at.x, deck - (posts - stood) * post, at.z), bearing,
                            true, mark)
                            ? 1
                            : 0;
                }

                built += Put("wood_floor", at, bearing, false, mark) ? 1 : 0;
                last = at;
                planks++;
            }

            // A single plank gets no end posts or torch.
            if (planks < 2)
                return built;

            // One post to each side of the end, with a torch near it.
            Vector3 sideways = Quaternion.Euler(0, bearing + 90, 0) * Vector3.forward;
            built += Put("wood_pole2", last + sideways * 1.1f, bearing, true, mark) ? 1 : 0;
            built += Put("wood_pole2", last - sideways * 1.1f, bearing, true, mark) ? 1 : 0;
            built += Put("piece_groundtorch_wood", last - out_ * 2f + sideways * 0.8f, bearing, false, mark) ? 1 : 0;
            Plugin.Log.LogInfo("The village at " + Mathf.RoundToInt(place.Centre.x) + ", " +
                               Mathf.RoundToInt(place.Centre.z) + " has water " + Mathf.RoundToInt(run) +
                               " m out, so it got a dock of " + planks + " planks.");
            return built;
        }

        /// <summary>The language key of a tier, #village_tier_N.</summary>
        internal static string Describe(VillageTier tier) => "#village_tier_" +
                                                             ((int)tier).ToString(CultureInfo.InvariantCulture);

        internal static string Number(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>Which prefabs have already been reported as missing, so each is reported once.</summary>
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);
    }
}
