/*
 * Two boolean rules. Graft refuses a saddled, not-ours case with other riders present, and
 * otherwise needs enabled with an open gate, or saddled. Explain needs all four conditions to line
 * up.
 */
namespace CysaRa.Content
{
    internal static class SaddleClaimMath
    {
        internal static bool Graft(bool enabled, bool gateOpen, bool saddled, bool ours, bool otherRiders)
        {
            if (saddled && !ours && otherRiders) return false;
            return (enabled && gateOpen) || saddled;
        }

        internal static bool Explain(bool ourSeat, bool otherRiders, bool ourItem, bool fits)
        {
            return ourSeat && otherRiders && !ourItem && !fits;
        }
    }
}
