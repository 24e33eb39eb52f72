/*
 * Legend gathers the data for one legend item: prefab and base names, element, tints, drops, tier,
 * model and icon settings, optional behaviour blocks, and class states keyed by name in Classes.
 * Most fields are mutable and start as null, zero or a stated default. Two flags and two key
 * strings are worked out on every read rather than stored. LegendElementPart is a small record
 * with a side flag, a part name and a Kind that stays -1 until set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class Legend
    {
        internal string Prefab;

        internal string Base;

        internal string Id;
        internal string Supporter;
        internal HitData.DamageType Element;
        internal int Step;
        internal Color[] Tints;
        internal LegendDrop[] Drops;
        internal bool Held, Worn;
        internal LegendTier Tier;
        internal string RepairAt, Model;
        internal Vector3 ModelTurn;
        internal float ModelLength;
        internal bool ModelMatte, ModelBothSides;
        internal string Icon;

        internal LegendBolt Bolt;
        internal LegendWave Wave;
        internal LegendPassive Passive;
        internal LegendQuiver Quiver;
        internal LegendQuiver Beam;
        internal LegendRain Rain;

        /// <summary>
        /// Ordinal comparison matches keys exactly, so "look_at_me" and "Look_At_Me" would be
        /// separate entries.
        /// </summary>
        internal readonly Dictionary<string, object> Classes = new Dictionary<string, object>(StringComparer.Ordinal);
        internal string Set = "";
        internal LegendForm Form;
        internal LegendSlash Slash;
        internal LegendShield Shield;
        internal LegendBar Bar;
        internal LegendGrow Grow;
        internal float ImbueBlade, ImbueLife;
        internal bool ImbueLocal;
        internal bool ImbueFlip;
        internal readonly Dictionary<string, KeyValuePair<string, string>> Labels = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        internal LegendTwin Twin;
        internal bool Mist;
        internal ThrowRule Throw;
        internal BeamRule Channel;
        internal readonly List<KeyValuePair<string, Color>> HaloParts = new List<KeyValuePair<string, Color>>();
        internal Color Lit;
        internal bool Shaped;
        internal int Slot;
        internal bool Gear;
        internal bool FromPack;

        /// <summary>
        /// Vaulted is true when Slot is above zero or Gear is set. Packed below swaps Gear for
        /// FromPack. So Slot 2 makes both true, while Slot 0 with only Gear set makes just Vaulted
        /// true.
        /// </summary>
        internal bool Vaulted
        {
            get { return Slot > 0 || Gear; }
        }

        internal bool Packed
        {
            get { return Slot > 0 || FromPack; }
        }
        internal string CreditKey;

        internal readonly List<string> Hush = new List<string>();
        internal string Token;
        internal bool Plain;
        internal GameObject Made;
        internal string ModelBundle = "cysara_legendaries";
        internal Color ModelLift = Color.white;
        internal Color ModelDark = Color.clear;
        internal Color ModelPale = Color.clear;
        internal float Imbue = 1f;
        internal float ImbueHead = 0.62f;
        internal string IconBundle = "cysara_legendaries";
        internal bool EmberFirst = true;
        internal bool ImbueToward = true;
        internal int BeamEvery = 5;
        internal bool Halo = true;
        internal Color HaloColour = SupporterLegendaries.HaloRed;
        internal float LitStrength = 2.5f;
        internal float Glow = 1f;
        internal float Puffs = 1f;
        internal string Origin = "";
        internal string Digest = "";
        internal string NameEnglish = "";
        internal int Kind = -1;
        internal readonly List<LegendCast> Casts = new List<LegendCast>();
        internal readonly List<LegendElementPart> ElementParts = new List<LegendElementPart>();

        /// <summary>
        /// Built fresh on each read from Id. An Id of "axe" gives "legend_axe_name", and a null Id
        /// gives "legend__name" because string concatenation treats null as empty.
        /// </summary>
        internal string NameKey
        {
            get { return "legend_" + Id + "_name"; }
        }

        /// <summary>
        /// Follows the same pattern with a "_desc" suffix, so both keys change together if Id
        /// changes.
        /// </summary>
        internal string DescKey
        {
            get { return "legend_" + Id + "_desc"; }
        }
    }

    internal sealed class LegendElementPart
    {
        internal bool Left;
        internal string Part = "";
        internal int Kind = -1;
    }
}
