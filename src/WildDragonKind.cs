/*
 * Holds the fixed data of one wild dragon kind: biome, gate and tier strings, element, combat and
 * drop numbers, colours and hatchling, and derives every prefab, item, asset and localization name
 * from Key. All fields except Spawn are set once in the constructor.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Consts;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // One wild dragon kind: its data and the names of its prefabs and assets.
    internal sealed class WildDragonKind
    {
        internal readonly string Key;                 // PascalCase token: MP_WildDragon{Key}
        internal readonly Heightmap.Biome Biome;      // where it lives
        internal readonly string Gate;
        internal readonly string Tier;
        internal readonly DragonElement Element;
        internal readonly bool Wyvern;
        internal readonly float Health;
        internal readonly float Bite;
        internal readonly float Claw;
        internal readonly float Breath;
        internal readonly float Spit;
        internal readonly int Spits;
        internal readonly float Size;
        internal readonly int Scales;                 // how many scales one kill yields
        internal readonly int ScaleValue;             // per scale
        internal readonly float LowestGround;
        internal readonly Color Hide;
        internal readonly Color Glow;
        internal readonly string Hatchling;
        /// <summary>
        /// Not readonly and not set by the constructor, so it can be assigned after construction.
        /// </summary>
        internal SpawnSystem.SpawnData Spawn;

        internal WildDragonKind(string key, Heightmap.Biome biome, string gate, string tier, DragonElement element, bool wyvern,
            float health, float bite, float claw, float breath, float spit, int spits,
            float size, int scales, int scaleValue, float lowestGround, Color hide, Color glow, string hatchling)
        {
            Key = key; Biome = biome; Gate = gate; Tier = tier; Element = element; Wyvern = wyvern;
            Health = health; Bite = bite; Claw = claw; Breath = breath; Spit = spit; Spits = spits;
            Size = size; Scales = scales; ScaleValue = scaleValue; LowestGround = lowestGround;
            Hide = hide; Glow = glow; Hatchling = hatchling;
        }

        /// <summary>
        /// Used here for the localization token; a key Ash gives wilddragons_ash_name, with prefab
        /// MP_WildDragonAsh and egg MP_DragonEggAsh.
        /// </summary>
        internal string Lower { get { return Key.ToLowerInvariant(); } }
        internal string Prefab { get { return "MP_WildDragon" + Key; } }
        internal string Trophy { get { return "MP_DragonTrophy" + Key; } }
        internal string Scale { get { return "MP_DragonScale" + Key; } }
        internal string Egg { get { return "MP_DragonEgg" + Key; } }
        /// <summary>
        /// Asset names differ from the prefab and trophy names by their Body and Look suffixes.
        /// </summary>
        internal string BodyAsset { get { return "MP_WildDragon" + Key + "Body"; } }
        internal string TrophyAsset { get { return "MP_DragonTrophy" + Key + "Look"; } }
        internal string NameToken { get { return "wilddragons_" + Lower + "_name"; } }
    }
}
