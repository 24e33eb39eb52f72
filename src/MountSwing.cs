// The plug-in's own MountSwing, written from its users: the attack presses a rider made in one frame.
namespace CysaRa.Content
{
    /// <summary>
    /// The attack keys MountsFight.Take held back from the game while riding, so Give can hand them
    /// back afterwards; the default value (On false) means nothing was taken.
    /// </summary>
    internal struct MountSwing
    {
        internal bool On;
        internal bool Attack;
        internal bool AttackHold;
        internal bool Secondary;
        internal bool SecondaryHold;
    }
}
