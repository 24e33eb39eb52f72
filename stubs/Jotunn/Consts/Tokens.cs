// A small working replacement of the modding library Jotunn: the fixed names it gives the things it makes.
namespace Jotunn.Consts
{
    public static class Tokens
    {
        // A category "Yule" added by a plug-in is labelled "$jotunn_cat_yule".
        public const string CategoryPrefix = "jotunn_cat_";

        // The objects that hold Jotunn's prefabs and locations out of the scene.
        public const string PrefabContainer = "Prefabs";

        public const string LocationContainer = "Locations";
    }
}
