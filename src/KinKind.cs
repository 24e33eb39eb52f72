// The plug-in's own enum KinKind, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// What a creature called up by a trait is: none, a split half, called kin, an echo or a boss's thrall. Saved as 0 to 4.
    /// </summary>
    internal enum KinKind
    {
        None = 0,
        Split = 1,
        Called = 2,
        Echo = 3,
        Thrall = 4
    }
}
