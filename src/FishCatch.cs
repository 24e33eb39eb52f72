// The plug-in's own FishCatch, written from its users: what came up on one cast.
namespace CysaRa.Content
{
    /// <summary>
    /// One catch: the kind of fish (for a special, only the bitten kind as a label), its stars,
    /// weight and length, or the special that came up instead.
    /// </summary>
    internal sealed class FishCatch
    {
        internal FishKind Kind;
        internal int Stars = 1;
        internal float Kg;
        internal float Cm;
        internal FishSpecial Special;

        /// <summary>The name shown for the catch: the special's, else the fish's.</summary>
        internal string Name
        {
            get
            {
                if (Special != FishSpecial.None)
                {
                    return FishingKinds.SpecialName(Special);
                }
                return Kind != null ? Loc.T("fish_name_" + Kind.Key) : "";
            }
        }

        /// <summary>How the fish fights: its kind's style, steady when the kind is not known.</summary>
        internal FishStyle Style => Kind != null ? Kind.Style : FishStyle.Steady;
    }
}
