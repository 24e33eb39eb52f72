/*
 * Hands setup, registration and per-tick work to the collector and hidden-piece code, and lists
 * the rules for standing aside from other mods. Init hooks HiddenPieces.Apply to two events, so it
 * reruns without further calls.
 */
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// The pieces that collect resources and the hidden game pieces, each with the
    /// other mods it stands aside for.
    /// </summary>
    internal static class PackCollectors
    {
        internal static void Init()
        {
            Collectors.Init();
            // Apply runs on both events, so hidden pieces are handled again after a config sync as
            // well as after Jotunn registers pieces.
            ConfigSync.Changed += HiddenPieces.Apply;
            PieceManager.OnPiecesRegistered += HiddenPieces.Apply;
        }

        internal static void Register() { Collectors.Register(); }

        internal static void Tick() { HiddenPieces.Tick(); }

        /// <summary>
        /// Each rule gives a key, a description, the config entries it covers, the mod IDs and the
        /// name patterns; the last covers three entries.
        /// </summary>
        internal static readonly StepAside.Rule[] Aside =
        {
            new StepAside.Rule("tar_collector", "a piece that collects tar at a tar pit",
                new[] { "5 - Production/Tar collector" }, new[] { "blacks7ar-TarCollector" }, new[] { "^tarcollector$" }),
            new StepAside.Rule("feather_collector", "a piece on a tree that collects feathers",
                new[] { "5 - Production/Feather collector" }, new[] { "blacks7ar-FeatherCollector" }, new[] { "^feathercollector$" }),
            new StepAside.Rule("guck_collector", "a piece that collects guck from swamp trees",
                new[] { "5 - Production/Guck collector" }, new[] { "blacks7ar-GuckCollector" }, new[] { "^guckcollector$" }),
            new StepAside.Rule("more_pieces", "more of the game's own pieces in the hammer",
                new[] { "3 - Building/More hidden game pieces", "3 - Building/Extra piece list", "3 - Building/Hidden game pieces need finding first" },
                new[] { "Searica-More_Vanilla_Build_Prefabs" }, new[] { "morevanillabuildprefabs" }),
        };
    }
}
