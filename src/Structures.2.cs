/*
 * Registers one buildable storage chest, which Jotunn builds by cloning the game's wooden chest
 * prefab. Register clones the prefab, enlarges its container, wraps it in a CustomPiece for the
 * hammer menu, passes that piece to Features.TrackChest, and then adds it through PieceManager. If
 * cloning fails, nothing further runs.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Storage structures. A tougher wooden chest for builders.</summary>
    internal static class Structures
    {
        // The reinforced chest, cloned from the vanilla wood chest.
        private const string ReinforcedChestName = "MP_ChestReinforced";
        private const string BaseChest = "piece_chest_wood";

        internal static void Register()
        {
            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(ReinforcedChestName, BaseChest);
            // Returning early keeps a failed clone from reaching the later steps.
            if (chest == null)
            {
                Plugin.Log.LogWarning("Could not clone 'piece_chest_wood'; the reinforced chest will be unavailable.");
                return;
            }

            Container container = chest.GetComponent<Container>();
            // A clone without a Container skips the resize but is still registered as a piece.
            if (container != null)
            {
                container.m_name = Loc.Token("featb_chest_name");
                // Eight by four gives 32 slots.
                container.m_width = 8;
                container.m_height = 4;
            }

            // Both materials have Recover set, so they come back when the piece is deconstructed.
            CustomPiece piece = new CustomPiece(chest, false, new PieceConfig
            {
                Name = Loc.Token("featb_chest_name"),
                Description = Loc.Token("featb_chest_desc"),
                Icon = Art.Sprite(ReinforcedChestName),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 4, Recover = true },
                },
            });
            // This runs before AddPiece and does not depend on its result.
            Features.TrackChest(piece);

            // The success message is logged only when AddPiece returns true.
            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered Reinforced Chest.");
            }
        }
    }
}
