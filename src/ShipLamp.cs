/*
 * Builds a hammer piece by cloning the game's dvergr lantern pole, shrinking it and warming its
 * lights, then keeps the piece's enabled flag in step with a synced setting. Register makes the
 * clone, gives it a recipe and icon and adds it through Jotunn's piece manager. Apply is hooked to
 * config changes and to piece registration only after AddPiece succeeds, and it reads Enabled
 * afresh each time it runs.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The workshop's own lamp: a smaller copy of the game's dvergr lantern pole with a warmer
    /// light, built with the hammer.
    /// </summary>
    internal static class ShipLamp
    {
        /// <summary>
        /// Set from outside this class; while it is null, Apply treats the lamp as disabled.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal const string PrefabName = "MP_ShipLamp";
        private const string Source = "piece_dvergr_lantern_pole";
        private const float Scale = 0.8f;

        private static Piece _piece;
        private static bool _registered;

        internal static void Register()
        {
            // The flag is set before any check below, so a missing source prefab or a failed clone
            // is not tried again on a later call.
            if (_registered)
            {
                return;
            }

            _registered = true;
            GameObject imon = PrefabManager.Instance.GetPrefab(Source);
            if (imon == null)
            {
                Plugin.Log.LogWarning(
                    "The game has no " + Source + " to make the ship lamp from, so it is left out.");
                return;
            }

            GameObject root = PrefabManager.Instance.CreateClonedPrefab(PrefabName, imon);
            if (root == null)
            {
                return;
            }

            // Scaled from the source's own scale, so a source at 1 on each axis gives 0.8.
            root.transform.localScale = imon.transform.localScale * Scale;

            // The game's own light for a dvergr lamp is nearly white, so it is warmed towards
            // orange without being replaced outright.
            foreach (Light lit in root.GetComponentsInChildren<Light>(true))
            {
                // Each light moves halfway towards the warm colour: pure white (1, 1, 1) becomes
                // (1, 0.89, 0.75).
                lit.color = Color.Lerp(lit.color, new Color(1f, 0.78f, 0.5f), 0.5f);
            }

            // The icon is borrowed from the source piece, and stays null when the source carries
            // no Piece.
            Piece template = imon.GetComponent<Piece>();
            CustomPiece custom = new CustomPiece(
                root,
                false,
                new PieceConfig
                {
                    Name = Loc.Token("im_shiplamp"),
                    Description = Loc.Token("im_shiplamp_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Furniture,
                    CraftingStation = CraftingStations.Workbench,
                    Icon = template == null ? null : template.m_icon,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = "Bronze", Amount = 1, Recover = true },
                        new RequirementConfig { Item = "Resin", Amount = 3, Recover = true },
                        new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true },
                    },
                });

            if (PieceManager.Instance.AddPiece(custom))
            {
                _piece = custom.Piece;
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
                Plugin.Log.LogInfo("Registered the ship lamp.");
            }
        }

        private static void Apply()
        {
            if (_piece != null)
            {
                // A null Enabled counts as off, so the lamp stays disabled until the synced
                // setting exists and is true.
                _piece.m_enabled = Enabled != null && Enabled.Value;
            }
        }
    }
}
