namespace CysaRa.Content
{
    internal sealed class SpotlessClass : UlfhednarClass
    {
        internal const string Key = "spotless";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            if (!UlfhednarClass.Worn(legend, Key, problems))
            {
                return null;
            }
            Spotless spotless = new Spotless();
            spotless.Every = PackClass.Num(p, "every", spotless.Every, 2f, 120f);
            spotless.Cut = PackClass.Num(p, "cut", spotless.Cut, 0f, 0.9f);
            // The cut just read is the lower limit for grown_cut, so it must be read first.
            spotless.GrownCut = PackClass.Num(p, "grown_cut", spotless.GrownCut, spotless.Cut, 0.9f);
            spotless.Look = LegendDefinitions.Str(p, "look", spotless.Look);
            return spotless;
        }

        /// <summary>
        /// Calls TelroriaSet.Calm whatever the state holds, even null.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            TelroriaSet.Calm();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Spotless spotless = state as Spotless;
            return spotless == null ? "" : spotless.Describe(item);
        }
    }
}
