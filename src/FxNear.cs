// The plug-in's own enum FxNear, written from its users.
namespace CysaRa.Content
{
    /// <summary>
    /// How LegendFx.Away keeps an effect out of the player's face: Push moves it off the player and
    /// ahead of the camera; Ground and Hand leave it where it is (at the feet or in the hand);
    /// Camera keeps it in place and only shrinks it near the eye.
    /// </summary>
    internal enum FxNear
    {
        Push,
        Ground,
        Hand,
        Camera
    }
}
