namespace CysaRa.Content
{
    /// <summary>
    /// The Odin's Twin Blades powers held on a legend.
    /// </summary>
    internal sealed class LegendTwin
    {
        /// <summary>
        /// The blades.
        /// </summary>
        internal TwinBlades Blades;

        /// <summary>
        /// The throw and the bursts.
        /// </summary>
        internal TwinThrow Throw;
        internal TwinBurst Burst;
        internal TwinEcho Echo;

        /// <summary>
        /// The spell, and the bolt it pulls down.
        /// </summary>
        internal TwinCast Cast;
        internal TwinBolt Bolt;

        /// <summary>
        /// The beam.
        /// </summary>
        internal TwinBeam Beam;
    }
}
