/*
 * Turns a house_proud legend definition into HouseProud state, with the set name, a piece count
 * between 1 and 4, and cut and mend values each with a grown form, once UlfhednarClass.Worn
 * accepts it, and lets that state describe the item.
 */
namespace CysaRa.Content
{
    internal sealed class HouseProudClass : UlfhednarClass
    {
        internal const string Key = "house_proud";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            if (!UlfhednarClass.Worn(legend, Key, problems))
            {
                return null;
            }
            HouseProud proud = new HouseProud();
            proud.Set = LegendDefinitions.Str(p, "set", proud.Set);
            proud.Pieces = PackClass.Int(p, "pieces", proud.Pieces, 1, 4);
            proud.Cut = PackClass.Num(p, "cut", proud.Cut, 0f, 0.9f);
            // Each grown value takes the matching base value as its lower limit, so cut and mend
            // must be read before grown_cut and grown_mend.
            proud.GrownCut = PackClass.Num(p, "grown_cut", proud.GrownCut, proud.Cut, 0.9f);
            proud.Mend = PackClass.Num(p, "mend", proud.Mend, 0f, 0.5f);
            proud.GrownMend = PackClass.Num(p, "grown_mend", proud.GrownMend, proud.Mend, 0.5f);
            return proud;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HouseProud proud = state as HouseProud;
            // Empty text when state is not a HouseProud, such as the null from a refused Attach.
            return proud == null ? "" : proud.Describe(item);
        }
    }
}
