/*
 * Registers the underwater sea floor pieces at most once, guarded by the registered flag. Register
 * records which of the two asset bundles are present. It builds the kit when UnderwaterKit.InWorld
 * holds, then makes the fish template, one prefab per Solid short, the chest and one prefab per
 * Soft short, each wrapped in Safe so that a throw skips only that prefab. It then registers the
 * merchant, hooks Apply to config changes and to Jotunn's piece registration, and runs Apply once
 * right away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static partial class Underwater
    {
        internal const string BundleName = "mp_underwater.bundle";

        // The full ruins kit. It carries every Model_ short and an Icon_ for
        // each, so the pieces the first kit cannot make are whole rather
        // than stand-ins.
        internal const string RuinsBundleName = "mp_underwater_ruins.bundle";

        /// <summary>
        /// Prefab names are Prefix plus a short, e.g. "MP_UW_Arch"; model and icon asset names join
        /// their longer prefixes to the short in the same way.
        /// </summary>
        internal const string Prefix = "MP_UW_";
        internal const string ModelPrefix = "MP_UW_Model_";
        internal const string IconPrefix = "MP_UW_Icon_";
        internal const string ChestShort = "Chest";
        internal const string FishShort = "FishSchool";
        internal const string FishModel = "Fish";
        internal const string ChestBase = "piece_chest_wood";
        internal const string LightMark = "LIGHT_";
        internal const string ColliderMark = "COL_";
        internal const string PickName = "MPUW_Pick";

        /// <summary>
        /// These are made with solid true, so they go on the "piece" layer, in this order, before
        /// the chest.
        /// </summary>
        internal static readonly string[] Solid = { "Arch", "Hall", "Column", "Wall", "RuneStone", "Wreck", "CoralTeal", "CoralPink", "CoralBlue", "Rocks", "Stall", "ColumnFallen", "ColumnTall", "WallBroken", "Stairs", "Plinth", "GiantShell", "Anchor", "ShipRibs" };

        /// <summary>
        /// These are made with solid false, so they go on "piece_nonsolid" when that layer exists.
        /// </summary>
        internal static readonly string[] Soft = { "Kelp", "Mushrooms", "Chain", "Lantern", "Rays", "Shells", "Canopy", "KelpTall", "KelpBroad", "FishSchool" };

        // The shorts whose model is taken from the ruins kit when it is present.
        internal static readonly string[] RuinsShorts = { "Arch", "Column", "ColumnTall", "Wall", "WallBroken", "Stairs", "Plinth", "GiantShell", "Anchor", "ShipRibs", "CoralTeal", "CoralPink", "CoralBlue", "Kelp", "KelpTall", "KelpBroad", "Mushrooms" };

        /// <summary>
        /// Every Piece handed to Jotunn, kept so Apply can reset its flags later; a piece is added
        /// here even when Jotunn then rejects it.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// Names of the prefabs Jotunn accepted, reported in Register's closing log line and
        /// exposed as Registered.
        /// </summary>
        private static readonly List<string> Made = new List<string>();
        /// <summary>
        /// Per short name, the int that UnderwaterCull.Merge returned for that prefab, keyed with
        /// ordinal comparison.
        /// </summary>
        internal static readonly Dictionary<string, int> Merged = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Read by IconNameFor: a short listed here wears the mapped short's icon until the bundle
        /// holds one under its own name.
        /// </summary>
        internal static readonly Dictionary<string, string> IconStandIns = new Dictionary<string, string>
        {
            { "ColumnTall", "Column" },
            { "Plinth", "Column" },
            { "WallBroken", "Wall" },
            { "Stairs", "Arch" },
            { "GiantShell", "Shells" },
            { "Anchor", "Chain" },
            { "ShipRibs", "Wreck" },
            { "KelpTall", "Kelp" },
            { "KelpBroad", "Kelp" }
        };

        internal static void Register()
        {
            // A second call returns here, so the event hooks below are attached only once.
            if (registered)
            {
                return;
            }
            registered = true;

            PilotUnderwater.Register();

            // Both flags are stored before any prefab is made, because Model, Icon, HaveModels and
            // HaveRuins read them.
            bundle = Bundles.Present(BundleName);
            ruins = Bundles.Present(RuinsBundleName);

            // The kit is built before the bundle check, so it runs even when neither bundle is
            // present.
            if (UnderwaterKit.InWorld)
            {
                Safe("Kit", UnderwaterKit.Build);
            }
            if (!bundle && !ruins)
            {
                Plugin.Log.LogInfo("Underwater world has no mp_underwater bundle in this build, so its sea floor pieces and the " +
                    "Sjø-folk Merchant are left out. Everything else is unaffected.");
                return;
            }
            if (!ruins)
            {
                Plugin.Log.LogInfo("Underwater world has no mp_underwater_ruins bundle in this build, so the old sea floor pieces " +
                    "are used and the new ruin pieces are left out.");
            }
            MakeFishTemplate();

            foreach (string shortName in Solid)
            {
                string s = shortName;
                // Safe runs the delegate at once, so s is always the current short when MakeDecor
                // reads it.
                Safe(s, delegate { MakeDecor(s, true); });
            }
            Safe(ChestShort, MakeChest);
            foreach (string shortName in Soft)
            {
                string s = shortName;
                Safe(s, delegate { MakeDecor(s, false); });
            }
            Safe("Merchant", UnderwaterMerchant.Register);

            // Apply runs on both events and once now, so the pieces made above get their flags
            // even if neither event fires later.
            ConfigSync.Changed += Apply;

            PieceManager.OnPiecesRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("Underwater world made " + Made.Count + " sea floor prefabs: " + string.Join(", ", Made.ToArray()) + ".");
        }

        /// <summary>
        /// Runs make and turns any exception into a warning that names the prefab as Prefix plus
        /// name, so Register carries on with the next entry.
        /// </summary>
        private static void Safe(string name, Action make)
        {
            try
            {
                make();
            }
            catch (Exception exc)
            {
                // One broken prefab must not take the rest of the mod with it.
                Plugin.Log.LogWarning(
                    $"Underwater world could not make {Prefix + name}, so it is left out. " +
                    $"Everything else is unaffected. {exc.Message}");
            }
        }
    }
}
