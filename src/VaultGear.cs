/*
 * Plain data holders for armour content. GearKind keeps parallel arrays indexed by slot for a
 * kind's prefabs, current pieces and recipes, and builds each slot's prefab name. Gear describes
 * one piece, with its model, icon, stats, resistances, recipe parts and attached bits. GearSet and
 * SetTier group pieces into sets whose tiers carry status effects and class entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One armour kind: its prefab per slot, the piece currently in each slot and their recipes.
    /// </summary>
    internal sealed class GearKind
    {
        internal string Name;
        internal string Part;
        internal int Count;
        internal string Placeholder;
        internal ItemDrop.ItemData.ItemType Type;
        internal bool Skinned;

        /// <summary>
        /// Prefabs, Current and Recipes are parallel arrays indexed by slot number.
        /// </summary>
        internal readonly GameObject[] Prefabs;
        internal readonly Gear[] Current;
        internal readonly Recipe[] Recipes;

        internal GearKind(string name, string part, int count, string placeholder, ItemDrop.ItemData.ItemType type, bool skinned)
        {
            Name = name;
            Part = part;
            Count = count;
            Placeholder = placeholder;
            Type = type;
            Skinned = skinned;
            // Sized count + 1, so slot numbers 0 through count all fit. For example, count 5 gives
            // 6 entries.
            Prefabs = new GameObject[count + 1];
            Current = new Gear[count + 1];
            Recipes = new Recipe[count + 1];
        }

        /// <summary>
        /// The slot is padded to two digits: Part "Helm" with slot 3 gives "MP_Vault_Helm03". Slot
        /// 100 gives three digits.
        /// </summary>
        internal string PrefabName(int slot) => "MP_Vault_" + Part + slot.ToString("00", CultureInfo.InvariantCulture);
    }

    internal sealed class GearPart
    {
        internal string Item;
        internal int Amount;
        internal int PerLevel;
    }

    internal sealed class GearBit
    {
        /// <summary>
        /// Defaults are empty strings, zero position and rotation vectors, and a size of 1.
        /// </summary>
        internal string Bundle = "";
        internal string Asset = "";
        internal string Bone = "";
        internal Vector3 At = Vector3.zero;
        internal Vector3 Turn = Vector3.zero;
        internal float Size = 1f;
    }

    internal sealed class SetTier
    {
        internal int Pieces;
        internal string NameKey;
        internal string TipKey;
        internal SE_Stats Made;
        internal Legend Legend;
        /// <summary>
        /// A list of pairs keeps entry order and allows the same key twice, which a dictionary
        /// would not.
        /// </summary>
        internal readonly List<KeyValuePair<string, Dictionary<string, object>>> Classes =
            new List<KeyValuePair<string, Dictionary<string, object>>>();
    }

    internal sealed class GearSet
    {
        internal string Id;
        internal int Size;
        internal string NameKey;
        internal string TipKey;
        internal Dictionary<string, object> Bonus;
        internal SE_Stats Made;
        internal string Digest = "";
        internal readonly List<SetTier> Tiers = new List<SetTier>();
    }

    /// <summary>A piece a file asks for, validated down to what can safely run.</summary>
    internal sealed class Gear
    {
        internal string Id;
        internal GearKind Kind;
        internal int Slot;
        internal string Base;
        internal bool KeepBody = true;
        internal string Model;
        internal string ModelBundle;
        internal Vector3 ModelTurn;
        internal string BodyMaterial;
        internal bool Matte;
        internal bool NoWisp;
        internal string Icon;
        internal string IconBundle;
        internal Color[] Tints;

        /// <summary>
        /// These number fields start at -1, or NaN for Movement and EitrRegen, rather than at zero.
        /// </summary>
        internal float Armor = -1f;
        internal float ArmorPerLevel = -1f;
        internal float Durability = -1f;
        internal float DurabilityPerLevel = -1f;
        internal float Weight = -1f;
        internal float Movement = float.NaN;
        internal float Block = -1f;
        internal float BlockPerLevel = -1f;
        internal float BlockForce = -1f;
        internal float Parry = -1f;
        internal float EitrRegen = float.NaN;
        internal int Quality = 1;
        internal readonly List<HitData.DamageModPair> Resists = new List<HitData.DamageModPair>();
        internal string Set = "";

        internal Legend Legend;

        internal string Station = "";
        internal int StationLevel = 1;
        internal int Amount = 1;
        internal readonly List<GearPart> Parts = new List<GearPart>();
        internal readonly List<GearBit> Bits = new List<GearBit>();

        /// <summary>
        /// Defaults to Jotunn's CraftingStations.Forge name.
        /// </summary>
        internal string RepairAt = CraftingStations.Forge;

        /// <summary>
        /// Built from Id, so Id "x" gives "vault_gear_x_name" and "vault_gear_x_desc".
        /// </summary>
        internal string NameKey => "vault_gear_" + Id + "_name";
        internal string DescKey => "vault_gear_" + Id + "_desc";

        internal string Digest = "";
        internal string Applied = "";
    }
}
