/*
 * Builds the admin regalia's state object from item parameters once the legend passes the worn and
 * shipped checks, and turns that state into description text.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // The admin's presence as an item. The halo and the lamplight in the cloak
    // are on every client through AdminRegaliaLook.
    internal sealed class AdminRegaliaClass : UlfhednarClass
    {
        internal const string Key = "admin_regalia";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Both checks get the problems list; returning null attaches no state, which Describe
            // turns into empty text.
            if (!Worn(legend, Key, problems) || !PackClass.Shipped(legend, Key, problems)) return null;
            AdminRegaliaPiece r = new AdminRegaliaPiece();
            r.Piece = LegendDefinitions.Str(p, "piece", r.Piece);
            // Run is read within 1 to 2 and Light within 0 to 40, each starting from the piece's
            // own value.
            r.Run = PackClass.Num(p, "run", r.Run, 1f, 2f);
            r.Light = PackClass.Num(p, "light", r.Light, 0f, 40f);
            return r;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            AdminRegaliaPiece r = state as AdminRegaliaPiece;
            return r != null ? r.Describe() : "";
        }
    }
}
