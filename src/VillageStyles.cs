/*
 * Maps village location names to a family (village, hamlet, town, stronghold) and a building
 * style, and shares each family's location count out over the styles. VillageStyleMath is pure
 * name and number work; VillageStyles reads the settings and applies that math to ZoneSystem's
 * locations in Sync, where styled copies also take their base's biome. AddOldPlaces registers each
 * styled variant once, and Command reports style counts and the nearest places to one peer. The
 * only state kept between calls is the once-only flag and the last logged on/off state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // The building styles a village location can come in: a base location name plus at most one
    // style suffix, and how a family's location count splits across the styles.
    internal static class VillageStyleMath
    {
        /// <summary>
        /// Style indices: they index Suffixes, Ids, each Names row, HutYaws, Mirrored, Palisade and
        /// Lifts, so all those arrays must keep Cultures (5) entries in this order.
        /// </summary>
        internal const int Plain = 0, Longhouse = 1, Highland = 2, Stilt = 3, Fort = 4, Cultures = 5;
        internal static readonly string[] Suffixes = { "", "_Longhouse", "_Highland", "_Stilt", "_Fort" };

        /// <summary>
        /// Family indices: they index Bases, the rows of Names and OldPlaceIds; FamilyNone is what
        /// any name outside these families maps to.
        /// </summary>
        internal const int FamilyNone = -1, FamilyVillage = 0, FamilyHamlet = 1, FamilyTown = 2, FamilyStronghold = 3, Families = 4;

        /// <summary>
        /// Each name is its base plus the style's suffix, which is what lets CultureOf and BaseOf
        /// parse a name back into its parts.
        /// </summary>
        internal const string VillageLonghouse = "MP_Village_Longhouse";
        internal const string VillageHighland = "MP_Village_Highland";
        internal const string VillageStilt = "MP_Village_Stilt";
        internal const string VillageFort = "MP_Village_Fort";
        internal const string HamletLonghouse = "MP_VillageHamlet_Longhouse";
        internal const string HamletHighland = "MP_VillageHamlet_Highland";
        internal const string HamletStilt = "MP_VillageHamlet_Stilt";
        internal const string HamletFort = "MP_VillageHamlet_Fort";
        internal const string TownLonghouse = "MP_VillageTown_Longhouse";
        internal const string TownHighland = "MP_VillageTown_Highland";
        internal const string TownStilt = "MP_VillageTown_Stilt";
        internal const string TownFort = "MP_VillageTown_Fort";
        internal const string StrongholdLonghouse = "MP_VillageStronghold_Longhouse";
        internal const string StrongholdHighland = "MP_VillageStronghold_Highland";
        internal const string StrongholdStilt = "MP_VillageStronghold_Stilt";
        internal const string StrongholdFort = "MP_VillageStronghold_Fort";

        /// <summary>
        /// AddOldPlaces joins these to OldPlaceIds without a separator, e.g. "hamlet" + "stilt"
        /// gives "hamletstilt".
        /// </summary>
        internal static readonly string[] Ids = { "plain", "longhouse", "highland", "stilt", "fort" };
        internal static readonly string[] Bases = { "MP_Village", "MP_VillageHamlet", "MP_VillageTown", "MP_VillageStronghold" };
        // Plain keeps the bare base name.
        internal static readonly string[][] Names =
        {
            new[] { Bases[0], VillageLonghouse, VillageHighland, VillageStilt, VillageFort },
            new[] { Bases[1], HamletLonghouse, HamletHighland, HamletStilt, HamletFort },
            new[] { Bases[2], TownLonghouse, TownHighland, TownStilt, TownFort },
            new[] { Bases[3], StrongholdLonghouse, StrongholdHighland, StrongholdStilt, StrongholdFort },
        };

        internal static readonly string[] OldPlaceIds = { "village", "hamlet", "town", "stronghold" };

        // Each style's hut rotations.
        internal static readonly float[][] HutYaws =
        {
            new[] { 0f, 180f, 90f },
            new[] { 270f, 90f, 0f },
            new[] { 180f, 0f, 270f },
            new[] { 0f, 180f, 90f },
            new[] { 270f, 90f, 0f },
        };

        internal static readonly bool[] Mirrored = { false, false, true, false, true };

        // Styles that bring their own palisade.
        internal static readonly bool[] Palisade = { false, false, false, false, true };

        internal static readonly float[] Lifts = { 0f, 0f, 0f, 1f, 0f };

        /// <summary>
        /// Out-of-range input gives "" rather than throwing; NameOf(1, 3) gives
        /// "MP_VillageHamlet_Stilt".
        /// </summary>
        internal static string NameOf(int family, int culture)
        {
            if (family < 0 || family >= Families || culture < 0 || culture >= Cultures) return "";
            return Names[family][culture];
        }

        /// <summary>
        /// A suffix counts only when what is left is exactly one of the Bases, so an unrelated name
        /// ending in "_Fort" stays Plain. "MP_VillageTown_Highland" matches suffix 2, leaves
        /// "MP_VillageTown" (family 2) and returns 2. Index 0 is skipped because its empty suffix
        /// matches everything.
        /// </summary>
        internal static int CultureOf(string location)
        {
            if (string.IsNullOrEmpty(location)) return Plain;
            for (int i = 1; i < Suffixes.Length; i++)
                if (location.EndsWith(Suffixes[i], StringComparison.Ordinal))
                {
                    string rest = location.Substring(0, location.Length - Suffixes[i].Length);
                    if (FamilyOfBase(rest) >= 0) return i;
                }
            return Plain;
        }

        internal static string BaseOf(string location)
        {
            int culture = CultureOf(location);
            // Only the matched suffix is cut off; plain and foreign names come back unchanged, so
            // FamilyOf then yields FamilyNone for foreign ones.
            return culture != Plain ? location.Substring(0, location.Length - Suffixes[culture].Length) : location;
        }

        /// <summary>
        /// Exact, case-sensitive match against the four base names.
        /// </summary>
        private static int FamilyOfBase(string location)
        {
            for (int i = 0; i < Families; i++)
                if (string.Equals(Bases[i], location, StringComparison.Ordinal)) return i;
            return FamilyNone;
        }

        internal static int FamilyOf(string location) { return FamilyOfBase(BaseOf(location)); }

        internal static bool IsStyled(string location) { return CultureOf(location) != Plain; }

        // How a family's total splits over the styles: with the setting off everything stays
        // Plain; on, the total is shared out evenly and the remainder goes to the first styles.
        internal static int Split(int total, int culture, bool on)
        {
            // A non-positive total or a bad style index wants nothing.
            if (total <= 0 || culture < 0 || culture >= Cultures) return 0;
            if (!on) return culture == Plain ? total : 0;
            // Example: total 12 gives share 2 and extra 2, so Plain and Longhouse get 3 and the
            // other three get 2, summing back to 12; the shares always add up to the total.
            int share = total / Cultures, extra = total - share * Cultures;
            return share + (culture < extra ? 1 : 0);
        }

        // A yaw mirrored and brought back into 0-360.
        internal static float MirrorYaw(float yaw)
        {
            // C#'s % keeps the sign of the left side, so the correction is needed: 90 gives 270, 0
            // gives 0, and 450 gives -90 then 270.
            float degrees = (360f - yaw) % 360f;
            return degrees < 0f ? degrees + 360f : degrees;
        }
    }

    internal static class VillageStyles
    {
        // The synced switch for village styles.
        internal static Synced<bool> Enabled;

        /// <summary>
        /// A null switch counts as off, and styles also need the village feature itself on.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && Village.On; } }

        /// <summary>
        /// Last state written to the log (1 on, 0 off, -1 none yet), so Sync logs a change of
        /// setting once rather than on every run.
        /// </summary>
        private static int _lastLogged = -1;
        private static bool _oldPlacesAdded;

        /// <summary>
        /// Excludes Plain and out-of-range styles, which also keeps OwnWalls' Palisade lookup in
        /// bounds.
        /// </summary>
        internal static bool Holds(VillageLife.Place place) { return place != null && place.Culture > VillageStyleMath.Plain && place.Culture < VillageStyleMath.Cultures; }

        // A styled place whose style brings its own palisade.
        internal static bool OwnWalls(VillageLife.Place place) { return Holds(place) && VillageStyleMath.Palisade[place.Culture]; }

        internal static string CultureName(int culture)
        {
            // Clamping keeps the key within the five style keys, e.g. 7 becomes "village_style_4".
            return Loc.T("village_style_" + Mathf.Clamp(culture, VillageStyleMath.Plain, VillageStyleMath.Cultures - 1).ToString(CultureInfo.InvariantCulture));
        }

        // A family's total count: villages follow the rarity setting, the other tiers VillageTiers.
        internal static int Total(int family)
        {
            // A missing rarity setting counts as 0, and the value is held to 0-200; hamlets, towns
            // and strongholds want nothing while VillageTiers is off.
            int rarity = Mathf.Clamp(Village.Rarity != null ? Village.Rarity.Value : 0, 0, 200);
            switch (family)
            {
                case VillageStyleMath.FamilyVillage: return rarity;
                case VillageStyleMath.FamilyHamlet: return VillageTiers.On ? VillageTiers.Want(VillageTier.Hamlet) : 0;
                case VillageStyleMath.FamilyTown: return VillageTiers.On ? VillageTiers.Want(VillageTier.Town) : 0;
                case VillageStyleMath.FamilyStronghold: return VillageTiers.On ? VillageTiers.Want(VillageTier.Stronghold) : 0;
                default: return 0;
            }
        }

        // The count a location should have, or -1 when it isn't a village location.
        internal static int Want(string location)
        {
            int family = VillageStyleMath.FamilyOf(location);
            // With styles off a styled location wants 0 and its base wants the whole total, as
            // Split decides.
            return family < 0 ? -1 : VillageStyleMath.Split(Total(family), VillageStyleMath.CultureOf(location), On);
        }

        internal static void AddOldPlaces()
        {
            // The flag is set before registering, so later calls add nothing again.
            if (_oldPlacesAdded) return;
            _oldPlacesAdded = true;
            for (int f = 0; f < VillageStyleMath.Families; f++)
            {
                // A copy of f per pass; the lambda would otherwise see the shared loop variable's
                // final value, 4.
                int kin = f;
                // Starts at 1 so only the four styled variants of each family are registered, 16
                // in all; their condition is checked whenever the lambda runs, not now.
                for (int c = 1; c < VillageStyleMath.Cultures; c++)
                    OldPlaces.Add(VillageStyleMath.OldPlaceIds[f] + VillageStyleMath.Ids[c], VillageStyleMath.NameOf(f, c),
                        () => On && (kin == VillageStyleMath.FamilyVillage || VillageTiers.On), 0, 0, 40f, (Heightmap.Biome)0, 0f, "places_kind_" + VillageStyleMath.OldPlaceIds[f]);
            }
        }

        // Brings the zone system's village locations in line with the setting: styled copies take
        // their base's biome, and every location gets its share of the family's count.
        internal static void Sync()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;

            // Built lazily, only once a styled location turns up.
            Dictionary<string, ZoneSystem.ZoneLocation> bases = null;
            int changed = 0;
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                string name = location?.m_prefabName ?? "";
                int family = VillageStyleMath.FamilyOf(name);
                if (family < 0) continue;
                // A styled copy takes its base's biome; if the base isn't among the locations its
                // biome is left alone.
                if (VillageStyleMath.IsStyled(name))
                {
                    if (bases == null) bases = Bases(zones);
                    if (bases.TryGetValue(VillageStyleMath.Bases[family], out ZoneSystem.ZoneLocation seed)
                        && seed != null && location.m_biome != seed.m_biome)
                    { location.m_biome = seed.m_biome; changed++; }
                }
                int want = VillageStyleMath.Split(Total(family), VillageStyleMath.CultureOf(name), On);
                // changed counts every biome or quantity write in this pass.
                if (location.m_quantity != want) { location.m_quantity = want; changed++; }
            }
            int state = On ? 1 : 0;
            // Logs only when something was written and the on/off state differs from the one last
            // logged.
            if (changed > 0 && state != _lastLogged)
            {
                _lastLogged = state;
                Plugin.Log.LogInfo("Village styles " + (On
                    ? "on: new land splits each kind of village between the old look and the longhouse, highland, stilt and fort folk."
                    : "off: new land only gets villages in the old look."));
            }
        }

        // The unstyled base locations by name.
        private static Dictionary<string, ZoneSystem.ZoneLocation> Bases(ZoneSystem zones)
        {
            Dictionary<string, ZoneSystem.ZoneLocation> found = new Dictionary<string, ZoneSystem.ZoneLocation>(StringComparer.Ordinal);
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                string name = location?.m_prefabName ?? "";
                // The first location with a given base name wins; later duplicates are ignored.
                if (VillageStyleMath.FamilyOf(name) >= 0 && !VillageStyleMath.IsStyled(name) && !found.ContainsKey(name))
                    found[name] = location;
            }
            return found;
        }

        internal static void Command(long sender, Vector3 where)
        {
            // Sorted on a copy so VillageLife.List keeps its own order; nearest to where comes
            // first, by XZ distance.
            List<VillageLife.Place> places = new List<VillageLife.Place>(VillageLife.List);
            places.Sort((a, b) => Utils.DistanceXZ(a.Centre, where).CompareTo(Utils.DistanceXZ(b.Centre, where)));
            int[] counts = new int[VillageStyleMath.Cultures];
            // Out-of-range styles are counted as Plain or Fort by the clamp, so every place lands
            // in one of the five counts.
            foreach (VillageLife.Place place in places) counts[Mathf.Clamp(place.Culture, VillageStyleMath.Plain, VillageStyleMath.Cultures - 1)]++;
            // One summary line with the five counts in style order, then the per-place lines.
            VillageLife.TellPeer(sender, (int)Talker.Type.Ping, On ? "village_styles_cmd_on" : "village_styles_cmd_off", 0,
                counts[0].ToString(CultureInfo.InvariantCulture), counts[1].ToString(CultureInfo.InvariantCulture), counts[2].ToString(CultureInfo.InvariantCulture),
                counts[3].ToString(CultureInfo.InvariantCulture), counts[4].ToString(CultureInfo.InvariantCulture));
            // At most the ten nearest places, each with its name, rounded x and z, rounded
            // distance and a "#"-prefixed style key.
            for (int i = 0; i < places.Count && i < 10; i++)
            {
                VillageLife.Place place = places[i];
                VillageLife.TellPeer(sender, (int)Talker.Type.Ping, "village_styles_cmd_line", 0,
                    VillageLore.NameOf(place.Centre, place.Start), Mathf.RoundToInt(place.Centre.x).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(place.Centre.z).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(Utils.DistanceXZ(place.Centre, where)).ToString(CultureInfo.InvariantCulture), "#village_style_" + Mathf.Clamp(place.Culture, VillageStyleMath.Plain, VillageStyleMath.Cultures - 1).ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
