// A small working replacement of the modding library Jotunn: the names of the game's stations, piece tables and piece categories.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
        public static string Forge => "forge";
        public static string Stonecutter => "piece_stonecutter";
        public static string Cauldron => "piece_cauldron";
        public static string ArtisanTable => "piece_artisanstation";
        public static string BlackForge => "blackforge";
        public static string GaldrTable => "piece_magetable";
    }

    public static class PieceTables
    {
        public static string Hammer => "Hammer";
        public static string Cultivator => "Cultivator";
        public static string Hoe => "Hoe";
    }

    public static class PieceCategories
    {
        public static string Misc => "Misc";
        public static string Crafting => "Crafting";
        public static string Furniture => "Furniture";
    }
}
