/*
 * Clones two of the game's prefabs, a ship and a cart, into new hammer-built pieces with retuned
 * stats, and shows or hides them in the build menu according to a synced setting. Register builds
 * each craft through Clone, which gives up on a missing base or one without a Piece. It then tunes
 * the copy's components and hands it to Add, which registers it with Jotunn and keeps the
 * resulting Piece in a shared list. Apply copies the current On value into every kept piece's
 * m_enabled, and it is hooked to config sync and to Jotunn's piece registration so the menu keeps
 * following the setting.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The updated Skiff and Wain, which a player can build from scratch.</summary>
    internal static class Vehicles
    {
        internal const string SkiffName = "MP_Skiff";
        internal const string WainName = "MP_Wain";

        /// <summary>The game prefabs they are built from - the Karve and the Cart.</summary>
        private const string SkiffBase = "Karve";
        private const string WainBase = "Cart";

        /// <summary>Synced so a client's build menu and the host's can never disagree about what can be built.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Every Piece that Add got accepted by Jotunn; Apply toggles exactly these and nothing
        /// else.
        /// </summary>
        private static readonly List<Piece> Pieces = new();
        /// <summary>
        /// Problem keys already logged, so Say warns about each one only once.
        /// </summary>
        private static readonly HashSet<string> Missing = new();

        /// <summary>
        /// False while Enabled has not been created, so the crafts stay hidden until the setting
        /// exists.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Register()
        {
            BuildSkiff();
            BuildWain();
            CraftingCarts.Register();

            // CraftingCarts.Register has already run by now; this only skips hooking the handlers
            // when neither craft could be built.
            if (Pieces.Count == 0) return;

            // Subscribing first and then calling Apply directly covers the setting as it is now
            // and every later change or re-registration.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        internal static void Apply()
        {
            foreach (Piece piece in Pieces)
            {
                // The null check covers a Piece whose Unity object has been destroyed since it was
                // kept.
                if (piece != null) piece.m_enabled = On;
            }
        }

        #region The crafts themselves

        private static void BuildSkiff()
        {
            GameObject prefab = Clone(SkiffName, SkiffBase);
            if (prefab == null) return;

            Ship ship = prefab.GetComponent<Ship>();
            if (ship == null)
            {
                Say(SkiffBase, $"CysaRa wanted to build the Skiff from the game's {SkiffBase} and that prefab is not a ship any more, " +
                               "so the Skiff stays out of the build menu. Nothing else in CysaRa is affected.");
                return;
            }

            // Faster and easier to turn.
            ship.m_sailForceFactor      *= 1.2f;
            // All of these scale the Karve's own values, so the Skiff stays relative to whatever
            // the base tuning is: sail force and reversing go up 20%, steering and rudder speed
            // 25%, and forward damping drops by 15%.
            ship.m_rudderSpeed          *= 1.25f;
            ship.m_stearForce           *= 1.25f;
            ship.m_stearVelForceFactor  *= 1.25f;
            ship.m_backwardForce        *= 1.2f;
            ship.m_dampingForward       *= 0.85f;

            if (ship.m_shipControlls != null) ship.m_shipControlls.m_hoverText = Loc.Token("vehic_skiff_name");

            // Half the health of the stock Karve.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            // Without a WearNTear the health is simply left as the base's.
            if (wear != null) wear.m_health *= 0.5f;

            // One row smaller. First Container anywhere under it - a ship's container may sit in a
            // child object rather than on the root.
            Container container = prefab.GetComponentInChildren<Container>(true);
            if (container != null)
            {
                container.m_name   = Loc.Token("vehic_skiff_hold");
                // Mathf.Max keeps at least one row: a height of 2 becomes 1, and a height of 1
                // stays 1.
                container.m_height = Mathf.Max(1, container.m_height - 1);
                Plugin.Log.LogInfo($"The Skiff carries {container.m_width} by {container.m_height}.");
            }

            SkiffLook.Dress(prefab);

            // With recover set, these materials are handed back when the piece is deconstructed.
            Add(prefab, "vehic_skiff_name", "vehic_skiff_desc",
                new RequirementConfig("Wood",          30, recover: true),
                new RequirementConfig("FineWood",      10, recover: true),
                new RequirementConfig("LeatherScraps",  6, recover: true),
                new RequirementConfig("Resin",         40, recover: true));
        }

        private static void BuildWain()
        {
            GameObject prefab = Clone(WainName, WainBase);
            if (prefab == null) return;

            Vagon wain = prefab.GetComponent<Vagon>();
            if (wain == null)
            {
                Say(WainBase, $"CysaRa wanted to build the Wain from the game's {WainBase} and that prefab is not a cart any more, " +
                              "so the Wain stays out of the build menu. Nothing else in CysaRa is affected.");
                return;
            }

            wain.m_name = Loc.Token("vehic_wain_name");

            // Heavier and sturdier.
            wain.m_baseMass            *= 1.6f;
            wain.m_itemWeightMassFactor *= 0.75f;   // Per-item weight matters less
            wain.m_playerExtraPullMass  *= 1.5f;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_health *= 1.5f;

            // The Vagon's own container reference comes first; only when that is unset is the
            // first Container found among the children, inactive ones included.
            Container container = wain.m_container;
            if (container == null) container = prefab.GetComponentInChildren<Container>(true);
            if (container != null)
            {
                container.m_name   = Loc.Token("vehic_wain_hold");
                // Two rows are added, capped at 20: a height of 4 becomes 6, and a height of 19
                // stops at 20.
                container.m_height = Mathf.Min(20, container.m_height + 2);
                Plugin.Log.LogInfo($"The Wain carries {container.m_width} by {container.m_height}.");
            }

            Add(prefab, "vehic_wain_name", "vehic_wain_desc",
                new RequirementConfig("FineWood",    30, recover: true),
                new RequirementConfig("Iron",        20, recover: true),
                new RequirementConfig("BronzeNails", 10, recover: true));
        }

        #endregion

        #region Plumbing

        /// <summary>
        /// Returns the clone, or null with a one-time warning when the base cannot be cloned or is
        /// not a buildable piece; both builders return early on null.
        /// </summary>
        private static GameObject Clone(string name, string from)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (prefab == null)
            {
                Say(from, $"CysaRa wanted to build a new craft from the game's {from} and could not find it, " +
                          "so that one stays out of the build menu. Nothing else in CysaRa is affected.");
                return null;
            }

            if (prefab.GetComponent<Piece>() == null)
            {
                // The "_piece" suffix gives this problem its own key in Missing, separate from a
                // base that could not be found at all.
                Say(from + "_piece", $"CysaRa wanted to build a new craft from the game's {from} and it is no longer " +
                                     "something you build with a hammer, so that one stays out of the build menu. Nothing else in CysaRa is affected.");
                return null;
            }

            return prefab;
        }

        /// <summary>
        /// Every craft goes on the hammer under Misc and needs a workbench; only the name,
        /// description and materials differ between the two.
        /// </summary>
        private static void Add(GameObject prefab, string nameKey, string descKey, params RequirementConfig[] needs)
        {
            CustomPiece piece = new(prefab, false, new PieceConfig
            {
                Name           = Loc.Token(nameKey),
                Description    = Loc.Token(descKey),
                PieceTable     = PieceTables.Hammer,
                Category       = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements   = needs
            });

            // A piece Jotunn turns down, or one with no Piece component, is never kept, so Apply
            // cannot switch it on.
            if (!PieceManager.Instance.AddPiece(piece)) return;
            if (piece.Piece == null) return;

            Pieces.Add(piece.Piece);
            Plugin.Log.LogInfo($"Registered {prefab.name}.");
        }

        private static void Say(string what, string line)
        {
            // HashSet.Add returns false for a key already present, which is what drops repeated
            // warnings.
            if (!Missing.Add(what)) return;
            Plugin.Log.LogWarning(line);
        }

        #endregion
    }
}
