/*
 * Turns a head_maid legend definition into HeadMaid state, with the set name, a piece count
 * between 1 and 4, mend, grown mend and look, once UlfhednarClass.Worn accepts it, and lets that
 * state describe the item.
 */
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal sealed class HeadMaidClass : UlfhednarClass
    {
        internal const string Key = "head_maid";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            if (!UlfhednarClass.Worn(legend, Key, problems))
            {
                return null;
            }
            HeadMaid maid = new HeadMaid();
            maid.Set = LegendDefinitions.Str(p, "set", maid.Set);
            maid.Pieces = PackClass.Int(p, "pieces", maid.Pieces, 1, 4);
            maid.Mend = PackClass.Num(p, "mend", maid.Mend, 0f, 0.5f);
            // The mend just read is the lower limit for grown_mend, so mend must be read first.
            maid.GrownMend = PackClass.Num(p, "grown_mend", maid.GrownMend, maid.Mend, 0.5f);
            maid.Look = LegendDefinitions.Str(p, "look", maid.Look);
            return maid;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HeadMaid maid = state as HeadMaid;
            // Empty text when state is not a HeadMaid, such as the null from a refused Attach.
            return maid == null ? "" : maid.Describe(item);
        }
    }
}
