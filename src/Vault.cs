using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    // A kind of piece: one name, a row of looks, and how many of them.
    internal sealed class GearKind
    {
        internal string Name;
        internal string Part;
        internal int Count;
        internal string Placeholder;
        internal ItemDrop.ItemData.ItemType Type;
        internal bool Skinned;
        /// <summary>
        /// Index 0 is unused; slots run 1..Count.
        /// </summary>
        internal readonly GameObject[] Prefabs; // 1..Count
        internal readonly Gear[] Current;       // 0..Count
        internal readonly Recipe[] Recipes;     // 0..Count

        internal GearKind(string name, string part, int count, string placeholder, ItemDrop.ItemData.ItemType type, bool skinned)
        {
            Name = name;
            Part = part;
            Count = count;
            Placeholder = placeholder;
            Type = type;
            Skinned = skinned;
            // One extra element so slot numbers can be used directly as indices.
            Prefabs = new GameObject[count + 1];
            Current = new Gear[count + 1];
            Recipes = new Recipe[count + 1];
        }

        internal string PrefabName(int slot)
        {
            // Slot is two digits: slot 3 of part "Helm" gives "MP_Vault_Helm03".
            return "MP_Vault_" + Part + slot.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // A gathered material, and how much more of it every level after the first costs.
    internal sealed class GearPart
    {
        internal string Item;
        internal int Amount;
        internal int PerLevel;
    }

    // One mesh from an asset bundle, placed on a bone.
    internal sealed class GearBit
    {
        internal string Bundle = "";
        internal string Asset = "";
        internal string Bone = "";
        internal Vector3 At = Vector3.zero;
        internal Vector3 Turn = Vector3.zero;
        internal float Size = 1f;
    }

    // One size of a set: how many pieces it takes, and its name, tip and effect.
    internal sealed class SetTier
    {
        internal int Pieces;
        internal string NameKey;
        internal string TipKey;
        internal SE_Stats Made;
        internal Legend Legend;
        internal readonly List<KeyValuePair<string, Dictionary<string, object>>> Classes = new List<KeyValuePair<string, Dictionary<string, object>>>();
    }

    // A set of items: how many must be worn together, what the set feels like, and what that
    // feeling is called.
    internal sealed class GearSet
    {
        internal string Id;
        internal int Size;
        internal string NameKey;
        internal string TipKey;
        internal readonly List<SetTier> Tiers = new List<SetTier>();
        internal Dictionary<string, object> Bonus;
        internal SE_Stats Made;
        internal string Digest = "";
    }

    // One item in a kind's row.
    internal sealed class Gear
    {
        internal string Id;
        internal GearKind Kind;
        internal int Slot;

        internal string NameKey
        {
            get { return "vault_gear_" + Id + "_name"; }
        }

        internal string DescKey
        {
            get { return "vault_gear_" + Id + "_desc"; }
        }
        internal string Base;
        internal string Model;
        internal string ModelBundle;
        internal Vector3 ModelTurn;
        internal string BodyMaterial;
        internal bool Matte;
        internal bool KeepBody = true;
        internal string Icon;
        internal string IconBundle;
        internal Color[] Tints;
        /// <summary>
        /// -1 marks a stat left unset; Movement and EitrRegen use NaN instead, since negative
        /// values are meaningful there.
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
        internal string Station = "";
        internal int StationLevel = 1;
        internal int Amount = 1;
        internal readonly List<GearPart> Parts = new List<GearPart>();
        internal readonly List<GearBit> Bits = new List<GearBit>();
        internal string RepairAt = CraftingStations.Forge;
        internal string Digest = "";
        internal string Applied = "";
        internal Legend Legend;
    }
}
