using UnityEngine;

namespace CysaRa
{
    /// Shares one turn of the main thread per frame between the heavy patches that pile up around the
    /// same moments while a world loads or is made. Each of them asks here; one gets its turn and the
    /// rest finish on the next turn or two.
    internal static class HeavyTurn
    {
        /// <summary>
        /// Minus one never equals a real frame count, so the first frame's turn is free.
        /// </summary>
        private static int _taken = -1;
        private static int _kept = -1;
        private static int _given;
        private static int _waited;

        internal static int Given => _given;
        internal static int Waited => _waited;

        /// Whether no patch has taken this frame's turn yet.
        internal static bool Free => _taken != Time.frameCount;

        /// Takes this frame's turn. False when the turn is already taken or this frame is kept out.
        internal static bool Take()
        {
            int frame = Time.frameCount;
            // A kept frame refuses every caller, even the first, and counts it as waited.
            if (_taken == frame || _kept == frame) { _waited++; return false; }
            _taken = frame;
            _given++;
            return true;
        }

        /// Keeps the next frame free of heavy turns.
        internal static void KeepNext()
        {
            // Only one frame ahead is kept: calling on frame 10 blocks frame 11 alone.
            _kept = Time.frameCount + 1;
        }

        /// Marks this frame's turn as taken, without counting it.
        internal static void Claim()
        {
            // Unlike Take, this does not raise Given, so work done outside the turn system still
            // blocks others this frame.
            _taken = Time.frameCount;
        }
    }
}
