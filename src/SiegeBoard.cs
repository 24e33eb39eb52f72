/*
 * Holds a client-side snapshot of siege state, serialised into a ZPackage and read back. Write and
 * Read must keep the same field order, since Read trusts position alone. Read also stamps when the
 * snapshot arrived.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // What a client shows of the siege: what is being fought and whether it is still
    // standing. Nothing here feeds the spawn rolls.
    internal sealed class SiegeBoard
    {
        /// <summary>
        /// Integer codes; the shown code writes and reads Line.State as a plain int without
        /// checking it against these.
        /// </summary>
        internal const int Ready = 0;
        internal const int Waiting = 1;
        internal const int OwnClock = 2;
        internal const int Challenge = 3;
        internal const int Off = 4;

        public bool On;
        public bool SteppedAside;
        public string Active = "";
        public float ActiveLeft;
        public float WarningLeft;
        public Vector3 Where;
        public float NextRoll;
        public float Chance;
        public float Interval;
        public int Challenges;
        public string LastName = "";
        public bool LastHeld;
        public int LastScore = -1;
        public readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Set only by Read and never written, so it records local arrival time rather than
        /// anything sent.
        /// </summary>
        public float Received;

        internal sealed class Line
        {
            public string Name = "";
            public int State;
            public float Seconds;
        }

        /// <summary>
        /// The leading 2 is written first and Read discards it; null strings go out as empty so
        /// ReadString always has a value.
        /// </summary>
        internal void Write(ZPackage package)
        {
            package.Write(2);
            package.Write(On);
            package.Write(SteppedAside);
            package.Write(Active ?? "");
            package.Write(ActiveLeft);
            package.Write(WarningLeft);
            package.Write(Where);
            package.Write(NextRoll);
            package.Write(Chance);
            package.Write(Interval);
            package.Write(Challenges);
            package.Write(LastName ?? "");
            package.Write(LastHeld);
            package.Write(LastScore);
            package.Write(Lines.Count);
            foreach (Line line in Lines)
            {
                package.Write(line.Name ?? "");
                package.Write(line.State);
                package.Write(line.Seconds);
            }
        }

        internal static SiegeBoard Read(ZPackage package)
        {
            // Reads fields strictly in Write's order; the first int is read and ignored.
            SiegeBoard board = new SiegeBoard();
            package.ReadInt();
            board.On = package.ReadBool();
            board.SteppedAside = package.ReadBool();
            board.Active = package.ReadString();
            board.ActiveLeft = package.ReadSingle();
            board.WarningLeft = package.ReadSingle();
            board.Where = package.ReadVector3();
            board.NextRoll = package.ReadSingle();
            board.Chance = package.ReadSingle();
            board.Interval = package.ReadSingle();
            board.Challenges = package.ReadInt();
            board.LastName = package.ReadString();
            board.LastHeld = package.ReadBool();
            board.LastScore = package.ReadInt();
            // The count is clamped to 0–500, so a corrupt count cannot loop for long. A count of
            // 600 reads 500 lines and leaves the remaining entries unread.
            int count = Mathf.Clamp(package.ReadInt(), 0, 500);
            for (int n = 0; n < count; n++)
                board.Lines.Add(new Line { Name = package.ReadString(), State = package.ReadInt(), Seconds = package.ReadSingle() });
            // Uses unscaledTime, which Time.timeScale does not affect.
            board.Received = Time.unscaledTime;
            return board;
        }
    }
}
