// The pieces and recipes the plug-in adds, each shown in the hammer or the crafting list only while its setting is on.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// Every piece and recipe the parts add is tracked here with what switches it on: a setting
    /// of its own, or a test its part hands over. <see cref="Apply" /> puts each one's enabled
    /// flag in line with it; it runs whenever a setting changes and after the pieces and items
    /// are registered, so a piece of a switched-off part is never offered.
    /// </summary>
    internal static class Features
    {
        private static readonly List<KeyValuePair<CustomPiece, Func<bool>>> Pieces = new List<KeyValuePair<CustomPiece, Func<bool>>>();
        private static readonly List<KeyValuePair<CustomRecipe, Func<bool>>> Recipes = new List<KeyValuePair<CustomRecipe, Func<bool>>>();

        /// <summary>Recipes the plug-in gives the game's own items, made or costing differently here.</summary>
        private static readonly HashSet<Recipe> Extra = new HashSet<Recipe>();

        private static bool _hooked;

        /// <summary>
        /// Hooks <see cref="Apply" />, and the appliers of the snap points and the flashbang, to setting changes and to
        /// the registration of pieces and items; the holsters follow their own settings.
        /// </summary>
        internal static void Init()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            ItemManager.OnItemsRegistered += Apply;
            ConfigSync.Changed += ChestSnapPoints.Apply;
            PieceManager.OnPiecesRegistered += ChestSnapPoints.Apply;
            ConfigSync.Changed += () => SignSnapPoints.Apply();
            PieceManager.OnPiecesRegistered += () => SignSnapPoints.Apply();
            ConfigSync.Changed += () => ExtraSnapPoints.Apply(false);
            PieceManager.OnPiecesRegistered += () => ExtraSnapPoints.Apply(true);
            ConfigSync.Changed += Flashbang.Apply;
            ItemManager.OnItemsRegistered += Flashbang.Apply;
            HolsterPlacer.Hook();
        }

        /// <summary>A piece shown while a test holds.</summary>
        internal static void TrackGated(CustomPiece piece, Func<bool> on)
        {
            if (piece != null && on != null)
            {
                Pieces.Add(new KeyValuePair<CustomPiece, Func<bool>>(piece, on));
            }
        }

        internal static void TrackFeeder(CustomPiece piece) => TrackGated(piece, () => On(Plugin.CompanionsEnabled));

        internal static void TrackChest(CustomPiece piece) => TrackGated(piece, () => On(Plugin.ReinforcedChestEnabled));

        internal static void TrackWaterfall(CustomPiece piece) => TrackGated(piece, () => On(Plugin.WaterfallsEnabled));

        internal static void TrackResetGround(CustomPiece piece) => TrackGated(piece, () => On(Plugin.ResetGroundEnabled));

        internal static void TrackPortal(CustomPiece piece) => TrackGated(piece, () => On(Plugin.TieredPortalsEnabled));

        /// <summary>The portal tier that is a station is there while tiered portals and portal stations are on.</summary>
        internal static void TrackStation(CustomPiece piece) => TrackGated(piece, () => On(Plugin.TieredPortalsEnabled) && PortalTravel.StationsOn);

        internal static void TrackPlantable(CustomPiece piece) => TrackGated(piece, () => On(Plugin.PlantAnythingEnabled));

        /// <summary>The travel stone can be made while portal stations come with the stone.</summary>
        internal static void TrackStoneRecipe(CustomRecipe recipe)
        {
            if (recipe != null)
            {
                Recipes.Add(new KeyValuePair<CustomRecipe, Func<bool>>(recipe, () => PortalTravel.StoneOn));
            }
        }

        /// <summary>The tracked pieces, each once: the ones a player may choose to leave out.</summary>
        internal static List<Piece> GatedList()
        {
            List<Piece> list = new List<Piece>();
            foreach (KeyValuePair<CustomPiece, Func<bool>> pair in Pieces)
            {
                Piece piece = pair.Key?.Piece;
                if (piece != null && !list.Contains(piece))
                {
                    list.Add(piece);
                }
            }
            return list;
        }

        /// <summary>Is a recipe one of the extra recipes the plug-in gives the game's own items.</summary>
        internal static bool IsExtraRecipe(Recipe recipe) => recipe != null && Extra.Contains(recipe);

        /// <summary>Every tracked piece and recipe enabled as its test says now.</summary>
        internal static void Apply()
        {
            foreach (KeyValuePair<CustomPiece, Func<bool>> pair in Pieces)
            {
                if (pair.Key?.Piece != null)
                {
                    pair.Key.Piece.m_enabled = Holds(pair.Value) && !PieceChoice.Out(pair.Key.Piece);
                }
            }
            foreach (KeyValuePair<CustomRecipe, Func<bool>> pair in Recipes)
            {
                if (pair.Key?.Recipe != null)
                {
                    pair.Key.Recipe.m_enabled = Holds(pair.Value);
                }
            }
            bool extra = On(Plugin.ExtraRecipesEnabled);
            foreach (Recipe recipe in Extra)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = extra;
                }
            }
        }

        private static bool On(Synced<bool> setting) => setting != null && setting.Value;

        // A test that throws counts as off, so one broken part cannot keep the others from being set.
        private static bool Holds(Func<bool> on)
        {
            try
            {
                return on();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
