using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Where crops grow, and whether cold or heat harms them.
    [HarmonyPatch]
    internal static class CropPatches
    {
        // The extra biomes option, parsed once and read again only when its text changes:
        // Piece.Awake runs for every piece that is loaded.
        private static string _parsedFrom;
        /// <summary>
        /// Together with _parsedFrom, a cache; a changed option is picked up on the next read with
        /// no restart.
        /// </summary>
        private static Heightmap.Biome _extra;

        private static Heightmap.Biome Extra
        {
            get
            {
                // A missing option and an empty text both parse to no extra biomes.
                string raw = Plugin.ExtraCropBiomes == null ? "" : Plugin.ExtraCropBiomes.Value ?? "";
                if (raw != _parsedFrom)
                {
                    _parsedFrom = raw;
                    _extra = Parse(raw);
                }
                return _extra;
            }
        }

        // The biomes a piece may be placed in: none (anywhere) when crops grow anywhere,
        // otherwise its own widened by the extra ones.
        internal static Heightmap.Biome AllowedBiomes(Heightmap.Biome own)
        {
            if (Plugin.CropsGrowAnywhere != null && Plugin.CropsGrowAnywhere.Value) return Heightmap.Biome.None;
            // None means anywhere already, and widening it would narrow it to the listed biomes.
            if (own == Heightmap.Biome.None) return own;
            return own | Extra;
        }

        internal static bool GrowsIn(Plant plant, Heightmap.Biome biome)
        {
            if (plant == null || Plugin.CropsGrowAnywhere != null && Plugin.CropsGrowAnywhere.Value) return true;
            // A plant matches if the biome is in its own set or the extra one.
            return (biome & (plant.m_biome | Extra)) != 0;
        }

        /// <summary>
        /// Any cold biome among the extras makes every crop tolerate cold, not only those placed
        /// there.
        /// </summary>
        internal static bool TakesCold(Plant plant) =>
            plant == null || plant.m_tolerateCold
            || (Plugin.CropsGrowAnywhere != null && Plugin.CropsGrowAnywhere.Value)
            || (Extra & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0;

        internal static bool TakesHeat(Plant plant) =>
            plant == null || plant.m_tolerateHeat
            || (Plugin.CropsGrowAnywhere != null && Plugin.CropsGrowAnywhere.Value)
            || (Extra & Heightmap.Biome.AshLands) != 0;

        // Separators are commas and semicolons; spaces and case do not matter.
        internal static Heightmap.Biome Parse(string raw)
        {
            Heightmap.Biome result = Heightmap.Biome.None;
            // Text like "Mountain; deep north" gives Mountain and DeepNorth.
            foreach (string part in (raw ?? "").Split(new[] { ',', ';' }))
            {
                string name = part.Trim().Replace(" ", "");
                if (name.Length == 0) continue;
                // None is refused, as it would add nothing; an unknown name is logged and skipped,
                // not fatal.
                if (System.Enum.TryParse(name, ignoreCase: true, out Heightmap.Biome one) && one != Heightmap.Biome.None)
                    result |= one;
                else
                    Plugin.Log.LogWarning("Extra crop biomes: there's no biome called " + part.Trim()
                        + ". Use Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth or Ocean.");
            }
            return result;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "Awake")]
        private static void CropsGrowAnywhere(Piece __instance)
        {
            if (__instance == null) return;
            Plant plant = __instance.GetComponent<Plant>();
            if (plant == null) return;

            if (Plugin.CropsGrowAnywhere != null && Plugin.CropsGrowAnywhere.Value)
            {
                // None means the piece may be placed anywhere.
                __instance.m_onlyInBiome = Heightmap.Biome.None;
                // Every biome at once, and neither cold nor heat harms the plant.
                plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
                                | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands
                                | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
                // Without tolerance, a crop would be placeable in the cold and hot biomes but
                // still wither there.
                plant.m_tolerateCold = true;
                plant.m_tolerateHeat = true;
                return;
            }

            Heightmap.Biome extra = Extra;
            // Nothing to widen; the game's values stay untouched.
            if (extra == Heightmap.Biome.None) return;

            // Widen the allowed biomes, do not replace them: a plant known to grow in four
            // of them becomes four or five, never a set it was not given in the game.
            if (__instance.m_onlyInBiome != Heightmap.Biome.None)
                __instance.m_onlyInBiome |= extra;

            // The biome the plant grows in is widened even when placement was already anywhere.
            plant.m_biome |= extra;
            if ((extra & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0)
                plant.m_tolerateCold = true;
            if ((extra & Heightmap.Biome.AshLands) != 0)
                plant.m_tolerateHeat = true;
        }
    }
}
