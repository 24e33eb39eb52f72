/*
 * Holds the three synced switches for pressure plates, strangers and lifts, reads them through
 * null-guarded properties, and forwards registration to DoorPieces and ticking to DoorsPanel.
 */
namespace CysaRa.Content
{
    /// <summary>
    /// The pressure plates and lifts, their switches and the panel ticked beside them.
    /// </summary>
    internal static class PackDoors
    {
        /// <summary>
        /// All three stay null until something assigns them, and until then each property below
        /// reads as off.
        /// </summary>
        internal static Synced<bool> Plates;
        internal static Synced<bool> PlateStrangers;
        internal static Synced<bool> Lifts;

        internal static bool PlatesOn
        {
            get { return Plates != null && Plates.Value; }
        }

        /// <summary>
        /// Strangers only count while plates are on, so plates off means strangers off whatever
        /// PlateStrangers holds.
        /// </summary>
        internal static bool StrangersOn
        {
            get { return PlatesOn && PlateStrangers != null && PlateStrangers.Value; }
        }

        internal static bool LiftsOn
        {
            get { return Lifts != null && Lifts.Value; }
        }

        /// <summary>
        /// Does nothing; the door pieces only start in Register.
        /// </summary>
        internal static void Init() { }

        internal static void Register() { DoorPieces.Register(); }

        internal static void Tick() { DoorsPanel.Tick(); }

        /// <summary>
        /// The plate rule lists both plate settings, the strangers one included, under a single mod
        /// id.
        /// </summary>
        internal static readonly StepAside.Rule[] Aside =
        {
            new StepAside.Rule("pressure_plate", "pressure plates that open doors",
                new[] { "3 - Building/Pressure plates", "3 - Building/Pressure plates let strangers in" }, new[] { "MSchmoecker-PressurePlate" }, new[] { "pressureplate" }),
            new StepAside.Rule("lifts", "lifts and moving platforms",
                new[] { "3 - Building/Lifts" }, new[] { "blacks7ar-SimpleElevators" }, new[] { "simpleelevators?" }),
        };
    }
}
