// The plug-in's own enum CarriedLie, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// How an item carried on the back lies: flat, or standing with its tip, head or grip up, or its tip down.
    /// </summary>
    internal enum CarriedLie
    {
        Flat,
        TipUp,
        TipDown,
        HeadUp,
        GripUp
    }
}
