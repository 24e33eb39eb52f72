/*
 * Builds the state for the dust_off legend once UlfhednarClass.Worn accepts it, reading radius,
 * slow, lasting time, cooldown and look from the definition, and lets that state describe the
 * item.
 */
namespace CysaRa.Content
{
    internal sealed class DustOffClass : UlfhednarClass
    {
        internal const string Key = "dust_off";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Each number is read from p under its key, falling back to the DustOff default and
        /// passing the two limits to PackClass.Num, such as 0.5 and 10 for radius.
        /// </summary>
        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            if (!UlfhednarClass.Worn(legend, Key, problems))
            {
                return null;
            }
            DustOff dust = new DustOff();
            dust.Radius = PackClass.Num(p, "radius", dust.Radius, 0.5f, 10f);
            dust.Slow = PackClass.Num(p, "slow", dust.Slow, 0f, 0.9f);
            dust.Lasts = PackClass.Num(p, "lasts", dust.Lasts, 0.5f, 10f);
            dust.Cooldown = PackClass.Num(p, "cooldown", dust.Cooldown, 1f, 120f);
            dust.Look = LegendDefinitions.Str(p, "look", dust.Look);
            return dust;
        }

        /// <summary>
        /// Empty text when state is not a DustOff, such as the null from a refused Attach.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            DustOff dust = state as DustOff;
            return dust == null ? "" : dust.Describe(item);
        }
    }
}
