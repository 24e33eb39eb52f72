/*
 * Turns a swift_service legend definition into SwiftService state, with run, grown run and calm
 * values, once UlfhednarClass.Worn accepts it, and lets that state describe the item.
 */
namespace CysaRa.Content
{
    internal sealed class SwiftServiceClass : UlfhednarClass
    {
        internal const string Key = "swift_service";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            if (!UlfhednarClass.Worn(legend, Key, problems))
            {
                return null;
            }
            SwiftService swift = new SwiftService();
            swift.Run = PackClass.Num(p, "run", swift.Run, 0f, 0.5f);
            // The run just read is the lower limit for grown_run, so run must be read first; calm
            // is read between 1 and 60.
            swift.GrownRun = PackClass.Num(p, "grown_run", swift.GrownRun, swift.Run, 0.5f);
            swift.Calm = PackClass.Num(p, "calm", swift.Calm, 1f, 60f);
            return swift;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            SwiftService swift = state as SwiftService;
            // Empty text when state is not a SwiftService, such as the null from a refused Attach.
            return swift == null ? "" : swift.Describe(item);
        }
    }
}
