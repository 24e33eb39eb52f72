/*
 * builds a fixed catalogue of fish kinds when the type loads, picks what each bite becomes, and
 * keeps a per-player catch log. The vanilla fish become Common kinds on their own prefabs; the
 * added kinds are tinted, rescaled copies of a vanilla source prefab. A catch goes through Roll:
 * Wild maps the bitten kind to a vanilla fish, and RollSpecial may turn the catch into a chest or
 * a sea item. Otherwise Weight scores every added kind through Lives, Matches and InSeason, one
 * kind is drawn against the bitten fish, and Size sets its kg and cm. FishingRecords stores the
 * log as one string in the player's custom data, rewrites it whole on every Add and bumps a
 * counter each time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // the fish: every kind the pond can hold, built at startup. One catalogue drives the spawn plan,
    // the catch roll and the compendium. The vanilla fish keep their own prefabs as-is; the others are
    // the same meshes retouched with a tint and a scale, each with its biome, its hours, its weather,
    // its fight and its tier.
    internal static class FishingKinds
    {
        /// <summary>
        /// every registered kind in registration order, the twelve vanilla ones first. Home and
        /// Roll walk this list, so the order decides which vanilla fish is a biome's home fish and
        /// the order of the odds walk.
        /// </summary>
        internal static readonly List<FishKind> All = new List<FishKind>();

        /// <summary>
        /// prefab name to kind, case-sensitive. A repeated prefab name would replace the earlier
        /// map entry while All keeps both.
        /// </summary>
        private static readonly Dictionary<string, FishKind> ByPrefab =
            new Dictionary<string, FishKind>(StringComparer.Ordinal);

        // the biomes that carry fish, in the order every listing uses.
        private static readonly Heightmap.Biome[] Order =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
            Heightmap.Biome.Ocean
        };

        internal static IEnumerable<Heightmap.Biome> BiomeOrder => Order;

        // the vanilla fish, each on its own prefab and home biome.
        static FishingKinds()
        {
            // the arguments run prefab, key, biome, fight style, min kg, max kg, tier, shape.
            // Every vanilla kind is Common, so Weight gives it 0 and it is only caught as the
            // bitten fish.
            Vanilla("Fish1", "perch", Heightmap.Biome.Meadows, FishStyle.Darting, 0.2f, 1.6f, 1, 34f);
            Vanilla("Fish2", "pike", Heightmap.Biome.BlackForest, FishStyle.Diving, 1, 9, 2, 52f);
            Vanilla("Fish3", "tuna", Heightmap.Biome.Ocean, FishStyle.Steady, 5, 40, 3, 48f);
            Vanilla("Fish4_cave", "tetra", Heightmap.Biome.Mountain, FishStyle.Darting, 0.1f, 0.6f, 4, 30f);
            Vanilla("Fish5", "trollfish", Heightmap.Biome.Swamp, FishStyle.Runner, 2, 14, 3, 44f);
            Vanilla("Fish6", "herring", Heightmap.Biome.Ocean, FishStyle.Jumper, 0.5f, 3, 3, 44f);
            Vanilla("Fish7", "grouper", Heightmap.Biome.Plains, FishStyle.Steady, 3, 22, 5, 42f);
            Vanilla("Fish8", "coralcod", Heightmap.Biome.Ocean, FishStyle.Darting, 1, 8, 3, 44f);
            Vanilla("Fish9", "anglerfish", Heightmap.Biome.Mistlands, FishStyle.Diving, 2, 12, 6, 38f);
            Vanilla("Fish10", "salmon", Heightmap.Biome.DeepNorth, FishStyle.Jumper, 2, 16, 7, 50f);
            Vanilla("Fish11", "magmafish", Heightmap.Biome.AshLands, FishStyle.Runner, 1, 10, 7, 42f);
            Vanilla("Fish12", "pufferfish", Heightmap.Biome.Ocean, FishStyle.Darting, 0.3f, 2f, 3, 30f);

            // key = localization key (fish_name_<key>); source = the vanilla prefab the mesh comes from;
            // shape = the cm-per-kg factor of the size roll.
            New("MP_Fish_BrookTrout", "brooktrout", "Fish10",
                C(0.55f, 0.62f, 0.4f), 0.55f, S(0.6f), Heightmap.Biome.Meadows,
                FishWhen.Turn, FishSky.Any, FishStyle.Jumper, 0.3f, 2.5f,
                FishRarity.Uncommon, 1, 50f, 12);

            New("MP_Fish_Goldfin", "goldfin", "Fish1",
                C(1f, 0.8f, 0.3f), 0.65f, S(1.6f), Heightmap.Biome.Meadows,
                FishWhen.Day, FishSky.Clear, FishStyle.Darting, 2f, 5f,
                FishRarity.Legendary, 1, 34f, 300);

            New("MP_Fish_MossCarp", "mosscarp", "Fish7",
                C(0.45f, 0.6f, 0.3f), 0.55f, S(0.85f), Heightmap.Biome.BlackForest,
                FishWhen.Any, FishSky.Rain, FishStyle.Steady, 2f, 12f,
                FishRarity.Uncommon, 2, 42f, 14);

            New("MP_Fish_Mossjaw", "mossjaw", "Fish2",
                C(0.3f, 0.42f, 0.2f), 0.7f, S(1.8f), Heightmap.Biome.BlackForest,
                FishWhen.Night, FishSky.Rain, FishStyle.Diving, 12f, 30f,
                FishRarity.Legendary, 2, 52f, 350);

            // the eels take a per-axis scale instead of S, so the source mesh is stretched along z
            // only (1.5 against 0.55).
            New("MP_Fish_BogEel", "bogeel", "Fish2",
                C(0.18f, 0.2f, 0.16f), 0.75f, new Vector3(0.55f, 0.55f, 1.5f), Heightmap.Biome.Swamp,
                FishWhen.Night, FishSky.Any, FishStyle.Diving, 1f, 6f,
                FishRarity.Uncommon, 3, 70f, 16);

            New("MP_Fish_DraugrMaw", "draugrmaw", "Fish9",
                C(0.5f, 0.62f, 0.32f), 0.7f, S(1.7f), Heightmap.Biome.Swamp,
                FishWhen.Night, FishSky.Fog, FishStyle.Runner, 10f, 28f,
                FishRarity.Legendary, 3, 38f, 400);

            New("MP_Fish_IceChar", "icechar", "Fish10",
                C(0.65f, 0.8f, 0.95f), 0.6f, S(0.75f), Heightmap.Biome.Mountain,
                FishWhen.Day, FishSky.Any, FishStyle.Jumper, 0.5f, 4f,
                FishRarity.Uncommon, 4, 50f, 18);

            New("MP_Fish_Frostfin", "frostfin", "Fish4_cave",
                C(0.92f, 0.96f, 1f), 0.7f, S(2f), Heightmap.Biome.Mountain,
                FishWhen.Any, FishSky.Storm | FishSky.Snow, FishStyle.Darting, 3f, 8f,
                FishRarity.Legendary, 4, 30f, 450);

            New("MP_Fish_Sunbream", "sunbream", "Fish8",
                C(1f, 0.82f, 0.4f), 0.55f, S(0.9f), Heightmap.Biome.Plains,
                FishWhen.Day, FishSky.Clear, FishStyle.Steady, 1f, 7f,
                FishRarity.Uncommon, 5, 40f, 20);

            New("MP_Fish_Whiskers", "whiskers", "Fish7",
                C(0.35f, 0.26f, 0.18f), 0.7f, S(2f), Heightmap.Biome.Plains,
                FishWhen.Turn, FishSky.Any, FishStyle.Steady, 25f, 60f,
                FishRarity.Legendary, 5, 42f, 500);

            New("MP_Fish_Glowgill", "glowgill", "Fish9",
                C(0.35f, 0.85f, 0.8f), 0.6f, S(0.7f), Heightmap.Biome.Mistlands,
                FishWhen.Night, FishSky.Any, FishStyle.Darting, 0.5f, 3f,
                FishRarity.Uncommon, 6, 38f, 22);

            New("MP_Fish_Shadowfin", "shadowfin", "Fish9",
                C(0.25f, 0.16f, 0.32f), 0.75f, S(1.9f), Heightmap.Biome.Mistlands,
                FishWhen.Night, FishSky.Fog, FishStyle.Diving, 15f, 35f,
                FishRarity.Legendary, 6, 38f, 550);

            New("MP_Fish_CinderEel", "cindereel", "Fish2",
                C(0.95f, 0.45f, 0.15f), 0.65f, new Vector3(0.55f, 0.55f, 1.45f), Heightmap.Biome.AshLands,
                FishWhen.Any, FishSky.Any, FishStyle.Runner, 2f, 9f,
                FishRarity.Uncommon, 7, 70f, 26);

            New("MP_Fish_SurtrTongue", "surtrtongue", "Fish11",
                C(1f, 0.55f, 0.2f), 0.6f, S(1.8f), Heightmap.Biome.AshLands,
                FishWhen.Night, FishSky.Any, FishStyle.Runner, 12f, 30f,
                FishRarity.Legendary, 7, 42f, 600);

            New("MP_Fish_FrostCod", "frostcod", "Fish8",
                C(0.78f, 0.82f, 0.86f), 0.6f, S(1.05f), Heightmap.Biome.DeepNorth,
                FishWhen.Any, FishSky.Any, FishStyle.Steady, 2f, 14f,
                FishRarity.Uncommon, 7, 44f, 24);

            New("MP_Fish_Whitebeard", "whitebeard", "Fish10",
                C(0.97f, 0.97f, 0.95f), 0.7f, S(2.0f), Heightmap.Biome.DeepNorth,
                FishWhen.Any, FishSky.Storm | FishSky.Snow, FishStyle.Jumper, 20f, 45f,
                FishRarity.Legendary, 7, 50f, 600);

            // the ocean fish: the mackerel keeps to the coast, the rest only bite in the deep sea.
            New("MP_Fish_Mackerel", "mackerel", "Fish6",
                C(0.3f, 0.6f, 0.62f), 0.55f, S(0.75f), Heightmap.Biome.Ocean,
                FishWhen.Day, FishSky.Any, FishStyle.Darting, 0.3f, 1.8f,
                FishRarity.Uncommon, 3, 44f, 12).Coast = true;

            // New returns the kind, so Deep or Coast is set right on the call. Lives then allows
            // this fish only at places that are both Deep and Sea.
            New("MP_Fish_Swordfish", "swordfish", "Fish3",
                C(0.45f, 0.6f, 0.8f), 0.55f, new Vector3(1f, 1f, 1.6f), Heightmap.Biome.Ocean,
                FishWhen.Day, FishSky.Any, FishStyle.Jumper, 30f, 120f,
                FishRarity.Rare, 6, 62f, 80).Deep = true;

            New("MP_Fish_Halibut", "halibut", "Fish8",
                C(0.5f, 0.4f, 0.28f), 0.6f, new Vector3(1.35f, 0.45f, 1.35f), Heightmap.Biome.Ocean,
                FishWhen.Any, FishSky.Any, FishStyle.Diving, 5f, 60f,
                FishRarity.Uncommon, 6, 40f, 30).Deep = true;

            New("MP_Fish_Moonfish", "moonfish", "Fish12",
                C(0.85f, 0.88f, 0.92f), 0.6f, S(1.6f), Heightmap.Biome.Ocean,
                FishWhen.Night, FishSky.Any, FishStyle.Steady, 10f, 80f,
                FishRarity.Rare, 6, 32f, 90).Deep = true;

            New("MP_Fish_AbyssAngler", "abyssangler", "Fish9",
                C(0.15f, 0.22f, 0.45f), 0.7f, S(1.4f), Heightmap.Biome.Ocean,
                FishWhen.Night, FishSky.Any, FishStyle.Diving, 8f, 40f,
                FishRarity.Rare, 6, 38f, 90).Deep = true;

            New("MP_Fish_NjordsPride", "njordspride", "Fish3",
                C(0.95f, 0.78f, 0.35f), 0.6f, S(2.2f), Heightmap.Biome.Ocean,
                FishWhen.Any, FishSky.Storm, FishStyle.Runner, 150f, 300f,
                FishRarity.Legendary, 6, 48f, 800).Deep = true;

            // some fish keep to one season - out of it they bite far less, and the book names the season.
            Seasoned("MP_Fish_BrookTrout", FishSeason.Spring);
            Seasoned("MP_Fish_Goldfin", FishSeason.Summer);
            Seasoned("MP_Fish_MossCarp", FishSeason.Autumn);
            Seasoned("MP_Fish_Mossjaw", FishSeason.Autumn);
            Seasoned("MP_Fish_DraugrMaw", FishSeason.Autumn);
            Seasoned("MP_Fish_IceChar", FishSeason.Winter);
            Seasoned("MP_Fish_Frostfin", FishSeason.Winter);
            Seasoned("MP_Fish_Sunbream", FishSeason.Summer);
            Seasoned("MP_Fish_Whiskers", FishSeason.Summer);
            Seasoned("MP_Fish_Shadowfin", FishSeason.Winter);
            Seasoned("MP_Fish_Whitebeard", FishSeason.Winter);
            Seasoned("MP_Fish_Mackerel", FishSeason.Summer);
            Seasoned("MP_Fish_Swordfish", FishSeason.Summer);
            Seasoned("MP_Fish_Moonfish", FishSeason.Autumn);
            Seasoned("MP_Fish_NjordsPride", FishSeason.Autumn);

            // the bait fish.
            foreach (string prefab in new[]
            {
                "Fish1", "Fish4_cave", "Fish6", "Fish12",
                "MP_Fish_BrookTrout", "MP_Fish_Mackerel", "MP_Fish_Glowgill"
            })
            {
                // Of returns null for an unregistered name, so a wrong name here leaves a fish
                // without Bait rather than throwing. The lookups only work because the New calls
                // above have already run.
                FishKind bait = Of(prefab);
                if (bait != null) bait.Bait = true;
            }

            // a few fight in phases, one style per phase.
            Fights("MP_Fish_Goldfin", FishStyle.Darting, FishStyle.Jumper, FishStyle.Runner);
            Fights("MP_Fish_Mossjaw", FishStyle.Diving, FishStyle.Runner, FishStyle.Diving);
            Fights("MP_Fish_DraugrMaw", FishStyle.Runner, FishStyle.Diving, FishStyle.Jumper);
            Fights("MP_Fish_Frostfin", FishStyle.Darting, FishStyle.Jumper, FishStyle.Darting);
            Fights("MP_Fish_Whiskers", FishStyle.Steady, FishStyle.Diving, FishStyle.Steady);
            Fights("MP_Fish_Shadowfin", FishStyle.Diving, FishStyle.Darting, FishStyle.Runner);
            Fights("MP_Fish_SurtrTongue", FishStyle.Runner, FishStyle.Jumper, FishStyle.Runner);
            Fights("MP_Fish_Whitebeard", FishStyle.Jumper, FishStyle.Runner, FishStyle.Jumper);
            Fights("MP_Fish_NjordsPride", FishStyle.Runner, FishStyle.Jumper, FishStyle.Diving);
        }

        /// <summary>
        /// the season is stored as given and replaces any earlier value; InSeason tests it as
        /// flags, so one kind could carry several seasons.
        /// </summary>
        private static void Seasoned(string prefab, FishSeason season)
        {
            FishKind kind = Of(prefab);
            if (kind != null) kind.Season = season;
        }

        /// <summary>
        /// the params array itself becomes the kind's chain, and PhasesOf returns it ahead of any
        /// rarity default.
        /// </summary>
        private static void Fights(string prefab, params FishStyle[] styles)
        {
            FishKind kind = Of(prefab);
            if (kind != null) kind.Phases = styles;
        }

        // a fish's fight phases - its own chain if it has one; otherwise a legendary fights in three
        // phases, a rare in two, and the rest in one.
        internal static FishStyle[] PhasesOf(FishKind kind)
        {
            // a null kind fights one Steady phase.
            if (kind == null) return new[] { FishStyle.Steady };
            // this returns the stored array, not a copy, so a caller that writes into it changes
            // that kind's chain.
            if (kind.Phases != null && kind.Phases.Length > 0) return kind.Phases;
            // without a chain, a Diving legendary fights Diving, Runner, Diving; a Runner gets
            // Steady in the middle, so the middle phase always differs from the outer two.
            if (kind.Rarity == FishRarity.Legendary)
                return new[] { kind.Style, kind.Style == FishStyle.Runner ? FishStyle.Steady : FishStyle.Runner, kind.Style };
            // for example, the swordfish (Rare, Jumper) gets Jumper then Runner, and a Runner rare
            // would get Runner then Jumper.
            if (kind.Rarity == FishRarity.Rare)
                return new[] { kind.Style, kind.Style == FishStyle.Runner ? FishStyle.Jumper : FishStyle.Runner };
            return new[] { kind.Style };
        }

        private static Color C(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }

        private static Vector3 S(float s)
        {
            return new Vector3(s, s, s);
        }

        private static void Vanilla(string prefab, string key, Heightmap.Biome biome, FishStyle style,
            float min, float max, int tier, float shape)
        {
            // a vanilla kind is its own source, with no tint, scale or value set.
            FishKind kind = new FishKind
            {
                Prefab = prefab, Key = key, Source = prefab, Biome = biome, Style = style,
                MinKg = min, MaxKg = max, Rarity = FishRarity.Common, Tier = tier, Shape = shape,
                Vanilla = true
            };
            All.Add(kind);
            ByPrefab[prefab] = kind;
        }

        private static FishKind New(string prefab, string key, string source, Color tint, float share, Vector3 scale,
            Heightmap.Biome biome, FishWhen when, FishSky sky, FishStyle style, float min, float max,
            FishRarity rarity, int tier, float shape, int value)
        {
            // share is stored as TintShare; the kind is returned so the caller can set Deep or
            // Coast on it.
            FishKind kind = new FishKind
            {
                Prefab = prefab, Key = key, Source = source,
                Tint = tint, TintShare = share, Scale = scale, Biome = biome, When = when, Sky = sky,
                Style = style, MinKg = min, MaxKg = max, Rarity = rarity, Tier = tier, Shape = shape,
                Value = value
            };
            All.Add(kind);
            ByPrefab[prefab] = kind;
            return kind;
        }

        internal static FishKind Of(string prefab)
        {
            FishKind k;
            // a null or empty name returns null before the dictionary is touched, since Dictionary
            // lookups throw on a null key.
            return !string.IsNullOrEmpty(prefab) && ByPrefab.TryGetValue(prefab, out k) ? k : null;
        }

        internal static FishKind Of(GameObject go)
        {
            // resolves by the object's prefab name as Utils.GetPrefabName gives it.
            return go == null ? null : Of(Utils.GetPrefabName(go));
        }

        // the home-biome vanilla fish.
        internal static FishKind Home(Heightmap.Biome biome)
        {
            // the first match in All wins. The Ocean has four vanilla kinds, and Home(Ocean)
            // returns Fish3 because it was registered first; a biome with none gives null.
            foreach (FishKind kind in All)
                if (kind.Vanilla && kind.Biome == biome) return kind;
            return null;
        }

        // the fish's title in the game's language - a vanilla fish reads its item's own name, the others
        // their localization key.
        internal static string Name(FishKind kind)
        {
            if (kind == null) return "?";
            // needs both ObjectDB and Localization. If either is missing, or the item has no
            // ItemDrop, it falls through to the key, e.g. "fish_name_perch".
            if (kind.Vanilla && ObjectDB.instance != null && Localization.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kind.Prefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            }
            return Loc.T("fish_name_" + kind.Key);
        }

        internal static string SpecialName(FishSpecial special)
        {
            // the enum name is lower-cased, so Pearl looks up "fish_special_pearl".
            return Loc.T("fish_special_" + special.ToString().ToLowerInvariant());
        }

        // whether a fish is biting at a place (its hours, its weather)
        internal static bool Matches(FishKind kind, FishPlace place)
        {
            // Any passes whatever the place says; otherwise any shared flag is enough, so Frostfin
            // with Storm|Snow bites in either storm or snow.
            bool when = kind.When == FishWhen.Any || (kind.When & place.When) != 0;
            bool sky = kind.Sky == FishSky.Any || (kind.Sky & place.Sky) != 0;
            return when && sky;
        }

        // whether a kind swims at a place (ignoring season)
        internal static bool Lives(FishKind kind, FishPlace place)
        {
            // the biome must be equal exactly; no neighbouring biome counts.
            if (kind.Biome != place.Biome) return false;
            if (kind.Deep && !(place.Deep && place.Sea)) return false; // the deep fish need the deep sea
            // coast kinds are kept only out of deep places, so any water that is not Deep passes.
            if (kind.Coast && place.Deep) return false; // a coast fish never bites in the deep
            return true;
        }

        // whether a place's season is one this fish shows up in (a season-less kind or place is any time of year)
        internal static bool InSeason(FishKind kind, FishPlace place)
        {
            // Any on either side passes; otherwise the two season flag sets must overlap.
            return place.Season == FishSeason.Any || kind.Season == FishSeason.Any ||
                   (kind.Season & place.Season) != 0;
        }

        // the raw, relative weight of one fish at a place (0 = doesn't bite there)
        internal static float Weight(FishKind kind, FishPlace place)
        {
            // a kind that cannot live at the place gets 0 before rarity is looked at.
            if (!Lives(kind, place)) return 0f;
            bool matched = Matches(kind, place);
            float season = InSeason(kind, place) ? 1f : 0.25f; // out of season a kind still bites, rarely
            bool rewardsOn = Fishing.RewardsOn;
            // the multiplier a Live place gives to Rare and Legendary kinds.
            float rewardsLuck = rewardsOn ? 3f : 2.5f;
            switch (kind.Rarity)
            {
                case FishRarity.Common:
                    return 0f; // never drawn at random
                case FishRarity.Uncommon:
                    // example: a matched Uncommon at a Spot that is also Live, rewards off, no
                    // Shoal, in season gives 22 × 1.5 × 1.5 = 49.5. An unmatched one is only cut
                    // to a quarter, not dropped.
                    return 22f * (matched ? 1f : 0.25f) *
                        (place.Spot ? 1.5f : 1f) * (place.Live ? (rewardsOn ? 1.75f : 1.5f) : 1f) *
                        (place.Shoal ? (rewardsOn ? 1.75f : 1.5f) : 1f) * season;
                case FishRarity.Rare:
                    // Rare kinds need a match. Example: Spot and Lure, Skill 0.5, rewards off, not
                    // Live or Shoal gives 7 × 2 × 1.5 × 1.0 = 21.
                    if (!matched) return 0f;
                    return 7f * (place.Spot ? 2f : 1f) * (place.Lure ? 1.5f : 1f) * (0.5f + place.Skill) *
                        (place.Live ? rewardsLuck : 1f) * (place.Shoal ? (rewardsOn ? 2.5f : 2f) : 1f) * season;
                case FishRarity.Legendary:
                    // Legendary kinds need a match and a Spot, and never bite at a spear. Example:
                    // Lure, Skill 0.5, not Live gives 1.5 × 8 × 0.75 = 9, or 2.25 out of season.
                    if (!matched || !place.Spot || place.Spear) return 0f;
                    return 1.5f * (place.Lure ? 8f : 1f) * (0.25f + place.Skill) *
                        (place.Live ? rewardsLuck : 1f) * season;
                default:
                    return 0f;
            }
        }

        // the specials: a chest anywhere, and in the sea a bottle, seaweed, an oyster or a pearl.
        internal static FishSpecial RollSpecial(FishPlace place)
        {
            // one roll is walked through consecutive bands, so each special's chance is the width
            // of its band.
            float roll = UnityEngine.Random.value;

            // the chest band is 0.012 with rewards off and 0.018 with them on, doubled at a Spot,
            // so at most 0.036.
            float maxLuck = (Fishing.RewardsOn ? 0.018f : 0.012f) * (place.Spot ? 2f : 1f);
            if (roll < maxLuck) return FishSpecial.Chest;
            // the chest band is taken off, so the sea bands start where it ends.
            roll -= maxLuck;

            // away from ocean sea water only the chest can come up.
            if (!place.Sea || place.Biome != Heightmap.Biome.Ocean) return FishSpecial.None;

            // example with rewards off, no Spot, ocean sea: chest below 0.012, bottle to 0.022,
            // seaweed to 0.062, oyster to 0.077, pearl to 0.0795, and None above that.
            if ((roll -= 0.010f) < 0f) return FishSpecial.Bottle;
            if ((roll -= 0.040f) < 0f) return FishSpecial.Seaweed;
            if ((roll -= 0.015f) < 0f) return FishSpecial.Oyster;
            if ((roll -= 0.0025f) < 0f) return FishSpecial.Pearl;
            return FishSpecial.None;
        }

        // a bite on a non-vanilla kind resolves to its source vanilla fish, or else to the biome's home fish.
        internal static FishKind Wild(FishKind bit, FishPlace place)
        {
            // null and vanilla kinds pass through unchanged.
            if (bit == null || bit.Vanilla) return bit;
            FishKind fish = Of(bit.Source);
            if (fish != null && fish.Vanilla) return fish;
            // Home may itself be null for a biome with no vanilla kind.
            return Home(place.Biome);
        }

        // one catch: a special may surface first (never at a spear); otherwise the bitten fish competes
        // with every kind that swims at the place, by weight, and the winner is sized.
        internal static FishCatch Roll(FishKind bit, int stars, FishPlace place)
        {
            // from here bit is either null or a vanilla kind.
            bit = Wild(bit, place);

            // stars are clamped to 1..5 here because Size scales the weight by them.
            FishCatch made = new FishCatch { Stars = Mathf.Clamp(stars, 1, 5) };
            made.Special = place.Spear ? FishSpecial.None : RollSpecial(place);
            if (made.Special != FishSpecial.None)
            {
                made.Kind = bit;
                // a special keeps the bitten kind with 0 kg and skips the size roll.
                made.Kg = 0f;
                return made;
            }

            FishKind fish = bit;
            if (bit == null || bit.Vanilla)
            {
                // the bitten fish weighs 50 where the place is live, 100 elsewhere, against the summed
                // weights of the other kinds
                float home = place.Live ? 50f : 100f;
                // example: not Live, one other kind weighing 22 gives a total of 122, and the
                // bitten fish is kept when the roll is below 100, about 82%. A Live place gives 50
                // of 72, about 69%.
                float total = bit != null ? home : 0f;
                List<KeyValuePair<FishKind, float>> odds = new List<KeyValuePair<FishKind, float>>();
                foreach (FishKind kind in All)
                {
                    // vanilla kinds are skipped; they weigh 0 as Common, and the bitten one is
                    // already in via home.
                    if (kind.Vanilla) continue;
                    float weight = Weight(kind, place);
                    if (weight > 0f)
                    {
                        odds.Add(new KeyValuePair<FishKind, float>(kind, weight));
                        total += weight;
                    }
                }
                float roll = UnityEngine.Random.value * total;
                // with no bitten fish the roll goes straight to the odds walk.
                if (bit != null) roll -= home;
                if (roll < 0f && bit != null)
                {
                    fish = bit;
                }
                else
                {
                    // each weight is subtracted in turn. If the roll lands right at the total, no
                    // pair may go below 0, and fish stays the bitten kind.
                    foreach (KeyValuePair<FishKind, float> pair in odds)
                    {
                        roll -= pair.Value;
                        if (roll < 0f) { fish = pair.Key; break; }
                    }
                }
            }
            // with no bitten fish and no kind weighing above 0, the total is 0 and fish is still
            // null here. It falls back to the biome's home fish, then to Fish1.
            if (fish == null) fish = Home(place.Biome) ?? Of("Fish1");
            made.Kind = fish;
            Size(made, place.Live);
            return made;
        }

        // the catch's weight within the kind's bounds, raised by its stars, and its length from the weight
        internal static void Size(FishCatch made, bool live = false)
        {
            FishKind kind = made.Kind;
            if (kind == null) return;
            // an exponent above 1 pulls the result toward the light end: a raw 0.5 becomes about
            // 0.33 at 1.6, less so for a Live place.
            float power = Mathf.Pow(UnityEngine.Random.value, live ? (Fishing.RewardsOn ? 1.1f : 1.15f) : 1.6f);
            // example: perch (0.2 to 1.6 kg) at 0.33 and one star gives 0.66 kg; five stars
            // multiply by 1.6.
            made.Kg = Mathf.Lerp(kind.MinKg, kind.MaxKg, power) * (1f + 0.15f * (made.Stars - 1));
            // length is Shape times the cube root of the weight: 34 × 0.66^(1/3) ≈ 29.6 cm. Max
            // keeps Pow off 0 and negative weights.
            made.Cm = kind.Shape * Mathf.Pow(Mathf.Max(0.01f, made.Kg), 0.33333334f);
        }

        // one fish's place in the world, in the player's language: a biome word, what it bites at,
        // its seasons and where in the water it holds - joined for the book entry.
        internal static string BiomeWord(Heightmap.Biome biome)
        {
            // BlackForest looks up "fish_biome_blackforest".
            return Loc.T("fish_biome_" + biome.ToString().ToLowerInvariant());
        }

        internal static string WhenWord(FishKind kind)
        {
            // the parts keep a fixed order of hours, weather, seasons, depth and spot; with none,
            // the result is an empty string.
            List<string> parts = new List<string>();
            if ((kind.When & FishWhen.Day) != 0) parts.Add(Loc.T("fish_when_day"));
            if ((kind.When & FishWhen.Night) != 0) parts.Add(Loc.T("fish_when_night"));
            if ((kind.When & FishWhen.Turn) != 0) parts.Add(Loc.T("fish_when_turn"));
            if ((kind.Sky & FishSky.Rain) != 0) parts.Add(Loc.T("fish_sky_rain"));
            if ((kind.Sky & FishSky.Storm) != 0) parts.Add(Loc.T("fish_sky_storm"));
            if ((kind.Sky & FishSky.Fog) != 0) parts.Add(Loc.T("fish_sky_fog"));
            if ((kind.Sky & FishSky.Clear) != 0) parts.Add(Loc.T("fish_sky_clear"));
            if ((kind.Sky & FishSky.Snow) != 0) parts.Add(Loc.T("fish_sky_snow"));
            // a seasonal fish says its seasons - unless seasons aren't active
            if (kind.Season != FishSeason.Any && Seasons.Active)
                foreach (FishSeason season in new[] { FishSeason.Spring, FishSeason.Summer, FishSeason.Autumn, FishSeason.Winter })
                    if ((kind.Season & season) != 0)
                        parts.Add(Loc.T("fish_season_" + season.ToString().ToLowerInvariant()));
            if (kind.Deep) parts.Add(Loc.T("fish_where_deep"));
            if (kind.NeedsSpot) parts.Add(Loc.T("fish_where_spot"));
            return String.Join(", ", parts);
        }
    }

    // one fish's entry in the per-player log, kept in the character's custom data as one string.
    internal sealed class FishRecord
    {
        /// <summary>
        /// the prefab name the entry is keyed by in the log.
        /// </summary>
        internal string Prefab;
        internal int Count;
        /// <summary>
        /// the heaviest catch so far, rounded to hundredths once written.
        /// </summary>
        internal float Kg;
        /// <summary>
        /// that heaviest fish's length, rounded to whole cm when stored.
        /// </summary>
        internal int Cm;
        internal int Day;   // the day the biggest was caught
        /// <summary>
        /// how many catches of this fish were perfect.
        /// </summary>
        internal int Perfect;
    }

    internal static class FishingRecords
    {
        // entries are "prefab,count,kg,cm,day,perfect", separated by ';'
        internal const string LogKey = "MP_fish_log";
        /// <summary>
        /// static, so it counts writes to any player's log, not one player's.
        /// </summary>
        internal static int Version; // bumps on every change

        internal static Dictionary<string, FishRecord> Read(Player player)
        {
            // a fresh dictionary on every call, so edits to it stick only once Write stores it
            // back.
            Dictionary<string, FishRecord> records = new Dictionary<string, FishRecord>(StringComparer.Ordinal);
            string raw;
            // no player, no custom data, no key or an empty string all give an empty log.
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(LogKey, out raw) ||
                string.IsNullOrEmpty(raw)) return records;
            foreach (string line in raw.Split(';'))
            {
                string[] field = line.Split(',');
                // entries with fewer than six fields or no name are dropped; fields past the sixth
                // are ignored.
                if (field.Length < 6 || field[0].Length == 0) continue;
                FishRecord record = new FishRecord { Prefab = field[0] };
                // a field that fails to parse leaves its value at 0.
                int.TryParse(field[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out record.Count);
                float.TryParse(field[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out record.Kg);
                int.TryParse(field[3], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out record.Cm);
                int.TryParse(field[4], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out record.Day);
                int.TryParse(field[5], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out record.Perfect);
                // a later entry with the same prefab replaces an earlier one.
                records[record.Prefab] = record;
            }
            return records;
        }

        private static void Write(Player player, Dictionary<string, FishRecord> records)
        {
            // the whole string is rebuilt from the dictionary; player.m_customData must exist,
            // which Add checks first.
            System.Text.StringBuilder raw = new System.Text.StringBuilder();
            foreach (FishRecord record in records.Values)
            {
                if (raw.Length > 0) raw.Append(';');
                raw.Append(record.Prefab).Append(',')
                    .Append(record.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(record.Kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(record.Cm.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(record.Day.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(record.Perfect.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            player.m_customData[LogKey] = raw.ToString();
            Version++;
        }

        // one more of this fish in the log: the count grows, a biggest so far is a record (unless it is
        // the first catch), and a perfect catch is counted.
        internal static void Add(Player player, FishCatch made, bool perfect, out bool record, out bool first)
        {
            record = false;
            first = false;
            // a missing player, catch, kind or data store leaves both flags false and writes
            // nothing.
            if (player == null || made == null || made.Kind == null || player.m_customData == null) return;
            Dictionary<string, FishRecord> records = Read(player);
            FishRecord entry;
            if (!records.TryGetValue(made.Kind.Prefab, out entry))
            {
                entry = new FishRecord { Prefab = made.Kind.Prefab };
                records[entry.Prefab] = entry;
            }
            // judged before the count grows; a stored entry with Count 0 also counts as a first
            // catch.
            first = entry.Count == 0;
            // strictly greater, so matching the best is not a record, and a 0 kg catch never sets
            // the biggest. Example: a first catch of 2.3 kg is stored as biggest, with first true
            // and record false.
            if (made.Kg > entry.Kg)
            {
                record = !first; // a first catch is a catch, not a record
                entry.Kg = made.Kg;
                entry.Cm = Mathf.RoundToInt(made.Cm);
                // the day is 0 when EnvMan is absent.
                entry.Day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            }
            entry.Count++;
            if (perfect) entry.Perfect++;
            // one write after all edits, which also bumps Version.
            Write(player, records);
        }

        // one fish's log entry (null = never caught)
        internal static FishRecord Best(Player player, string prefab)
        {
            FishRecord record;
            // each call parses the whole log; a null prefab or an uncaught fish gives null.
            return prefab != null && Read(player).TryGetValue(prefab, out record) ? record : null;
        }
    }
}
