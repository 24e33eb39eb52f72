// The plug-in's own FishKind, written from its users: one kind of fish FishingKinds registers.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One kind of fish: the item it is, where, when and in what weather it bites, how it fights,
    /// how heavy it comes and what it is worth. The game's own fish are Vanilla kinds.
    /// </summary>
    internal sealed class FishKind
    {
        internal string Prefab;
        // The name key: the item is called "fish_name_" + Key.
        internal string Key;
        // The game's prefab the item is copied from.
        internal string Source;
        internal Color Tint;
        internal float TintShare;
        internal Vector3 Scale = Vector3.one;
        internal Heightmap.Biome Biome;
        internal FishWhen When;
        internal FishSky Sky;
        internal FishSeason Season;
        internal FishStyle Style;
        // The fight's phases, one style each, when the fish has a chain of its own.
        internal FishStyle[] Phases;
        internal float MinKg;
        internal float MaxKg;
        internal FishRarity Rarity;
        internal int Tier;
        // The length of a one kilogram fish; a catch's length follows the cube root of its weight.
        internal float Shape;
        internal int Value;
        internal bool Vanilla;
        internal bool Bait;
        // Only near the coast, never in the deep.
        internal bool Coast;
        // Only in the deep sea.
        internal bool Deep;

        /// <summary>A legendary only bites at a fishing spot.</summary>
        internal bool NeedsSpot => Rarity == FishRarity.Legendary;
    }
}
