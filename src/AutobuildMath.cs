using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// Pure rules for autobuilding - the arithmetic behind spawning a saved contraption as a finished
    /// machine, kept free of Unity so it is testable: how big a body may be, where it rests, what a job
    /// still needs, how the console pages its list, and how part boxes are merged into seats.
    /// </summary>
    internal static class AutobuildMath
    {
        /// <summary>The item that hands you to the keeper.</summary>
        internal const string ScrollItem = "MP_ConstructScroll";

        /// <summary>The scroll's note keys - shared so the hover text and the spawn agree.</summary>
        internal const string ScrollNameKey = "MP_ab_name";
        /// <summary>
        /// Shared with the hover text, so a scroll's part list is read back under the same note key
        /// it was written with.
        /// </summary>
        internal const string ScrollPartsKey = "MP_ab_parts";

        /// <summary>A name lives behind this prefix in a record's extra data, one per body.</summary>
        internal const string ProfilePrefix = "MP_ab_s_";

        /// <summary>The bounds of the part-limit setting and its default.</summary>
        internal const int PartsLeast = 16;
        /// <summary>
        /// PartLimit clamps the setting into [PartsLeast, PartsMost] when on: a setting of 200
        /// gives 128 and one of 5 gives 16. When off the limit is a flat 32.
        /// </summary>
        internal const int PartsMost = 128;
        internal const int PartsDefault = 64;

        /// <summary>A body may not span more than this on any axis, ever.</summary>
        internal const float SizeMost = 32f;
        /// <summary>And may not weigh more than this, ever.</summary>
        internal const float BodyMassMost = 4000f;

        /// <summary>
        /// RunCap clamps to [1, RunningMost] in its own code, so RunningLeast and RunningDefault
        /// are not read by the clamp here.
        /// </summary>
        internal const int RunningLeast = 1;
        internal const int RunningMost = 10;
        internal const int RunningDefault = 3;
        internal const int SchematicsMost = 30;

        /// <summary>A box this far beyond another counts as the same shape, not a neighbour.</summary>
        internal const float Tolerance = 0.05f;
        /// <summary>How far, relative to its length, a frame column may lean off its axis and still count
        /// as aligned with it.</summary>
        internal const float AxisTolerance = 0.002f;
        /// <summary>How far a body may sit below the ground before it counts as buried; also what a seat's
        /// half-size is inset by.</summary>
        internal const float Penetration = 0.2f;
        /// <summary>The clearance a body is lifted by above the point it stands on.</summary>
        internal const float Lift = 0.05f;

        /// <summary>Budget per autobuilt body, in milliseconds of simulation time.</summary>
        internal const float BodyBudgetMs = 0.5f;
        /// <summary>The whole worker's allowance in a frame, shared by every body running on it
        /// (<see cref="AllUnderBudget"/>).</summary>
        internal const float FrameBudgetMs = 4f;

        /// <summary>Modelled running cost: a fixed base, plus what each part, each of its colliders, each wheel
        /// and each functional part on it costs.</summary>
        internal const float BaseMs = 0.01f;
        /// <summary>
        /// Worked cost: 20 parts, 10 colliders, 4 wheels and 2 devices give 0.01 + 0.03 + 0.04 +
        /// 0.012 + 0.004 = 0.096 ms, under the 0.5 ms body budget. Five such bodies make 0.48 ms,
        /// under the 4 ms frame allowance.
        /// </summary>
        internal const float PartMs = 0.0015f;
        internal const float ColliderMs = 0.004f;
        internal const float WheelMs = 0.003f;
        internal const float DeviceMs = 0.002f;

        /// <summary>The panel lists this many at a time.</summary>
        internal const int PageSize = 8;

        /// <summary>How many parts one machine may have built, given the player's setting.</summary>
        internal static int PartLimit(bool on, int setting) =>
            on ? Math.Max(PartsLeast, Math.Min(PartsMost, setting)) : 32;

        /// <summary>How big a body may be, given the setting.</summary>
        internal static float SizeLimit(bool on) => on ? SizeMost : 16f;

        /// <summary>True when a count is not negative and stays below the limit.</summary>
        internal static bool Fits(int count, int limit) => count >= 0 && count < limit;

        /// <summary>True when a machine of <paramref name="count"/> parts may be built under the recorded
        /// <paramref name="limit"/>: a whole count (<c>ContraptionMath.Whole</c>) no larger than the limit,
        /// so a body at its limit is buildable.</summary>
        internal static bool Allowed(int count, int limit) => ContraptionMath.Whole(count) && !(count > limit);

        /// <summary>True when a part's measured extent may be built under a limit
        /// (<see cref="SizeLimit"/>). NaN is refused, because <c>NaN &gt; limit</c> is false and it would
        /// otherwise slip through the guard.</summary>
        internal static bool Within(float extent, float limit) => !float.IsNaN(extent) && extent <= limit;

        /// <summary>The scale that brings a body's total mass down to <see cref="BodyMassMost"/>, or 1 when it is
        /// already within it - applied to every part's own mass, so the body stays the same shape and only
        /// weighs less.</summary>
        internal static float MassScale(float total) =>
            float.IsNaN(total) || total <= BodyMassMost ? 1f : BodyMassMost / total;

        /// <summary>How many bodies one player may have running at once: the player's setting, never less
        /// than one, never more than <see cref="RunningMost"/>.</summary>
        internal static int RunCap(int setting) => Math.Max(1, Math.Min(RunningMost, setting));

        /// <summary>True when one more body may come to life, given how many this player already has
        /// running. Bodies already running are never taken down to make room.</summary>
        internal static bool MayRun(int alreadyRunning, int cap) =>
            alreadyRunning >= 0 && alreadyRunning < RunCap(cap);

        /// <summary>The modelled cost of running one body, from the parts it has.</summary>
        internal static float EstimateMs(int parts, int colliders, int wheels, int devices) =>
            BaseMs + Math.Max(0, parts) * PartMs + Math.Max(0, colliders) * ColliderMs +
            Math.Max(0, wheels) * WheelMs + Math.Max(0, devices) * DeviceMs;

        /// <summary>True when a body's modelled cost fits inside the per-body budget.</summary>
        internal static bool UnderBudget(float ms) => !float.IsNaN(ms) && ms >= 0f && ms <= BodyBudgetMs;

        /// <summary>True when every body running on this player's worker - this one included - fits
        /// inside the worker's frame allowance together, not just each body alone.
        /// <paramref name="running"/> is how many bodies are counted against it (at least one: the one
        /// being asked about).</summary>
        internal static bool AllUnderBudget(float ms, int running) =>
            !float.IsNaN(ms) && ms >= 0f && ms * Math.Max(1, running) <= FrameBudgetMs;

        /// <summary>True when a body's bottom sits more than <see cref="Penetration"/> below the ground.</summary>
        internal static bool Buried(float bottom, float ground) =>
            !float.IsNaN(bottom) && !float.IsNaN(ground) && bottom < ground - Penetration;

        /// <summary>A seat's half-size minus the penetration. Never shrinks below 2 cm, so a thin plate still
        /// has a floor to stand on.</summary>
        internal static float Inset(float halfSize) => Math.Max(0.02f, halfSize - Penetration);

        /// <summary>The height to place a body so its lowest point, <paramref name="lowestLocal"/> from the
        /// body's own origin, stands <see cref="Lift"/> above the contact point.</summary>
        internal static float SeatHeight(float pointY, float lowestLocal) => pointY - lowestLocal + Lift;

        /// <summary>How far a machine asks the terrain around itself to be level: its footprint grown by one
        /// metre, but never less than two.</summary>
        internal static float Clearance(float footprint) => Math.Max(2f, footprint + 1f);

        /// <summary>What a job still needs of an item: the plan's need less what the pooled chest stock
        /// already holds, never below nothing.</summary>
        internal static int Short(int have, int need) => Math.Max(0, need - Math.Max(0, have));

        /// <summary>What one placement withdraws from a player's inventory: what the job still needs,
        /// capped at what the player actually carries, never negative.</summary>
        internal static int FromBag(int inBag, int need) =>
            Math.Max(0, Math.Min(Math.Max(0, inBag), Math.Max(0, need)));

        /// <summary>How many pages a list of this many bodies fills (at least one, so an empty list still
        /// has a page to say so on).</summary>
        internal static int Pages(int count) => Math.Max(1, (Math.Max(0, count) + PageSize - 1) / PageSize);

        /// <summary>The page a player is on, forced back in range when the list came to fewer pages
        /// than they last looked at.</summary>
        internal static int Page(int page, int count) => Math.Max(0, Math.Min(page, Pages(count) - 1));

        /// <summary>The record key a body's name is kept under, so several bodies can be stored side by
        /// side and told apart in the console's list.</summary>
        internal static string KeyOf(string name) => string.IsNullOrEmpty(name) ? null : ProfilePrefix + name;

        /// <summary>The body's name a record key stands for, or null if the key is some other mod's.</summary>
        internal static string NameOf(string key) =>
            key != null && key.StartsWith(ProfilePrefix, StringComparison.Ordinal) && key.Length > ProfilePrefix.Length
                ? key.Substring(ProfilePrefix.Length)
                : null;

        /// <summary>The name a body keeps clear of those already taken: itself, or itself with a number beside
        /// it - "Tower", then "Tower_2". Null in, null out.</summary>
        /// <remarks>The name is trimmed so that it and its number stay within 40 characters.</remarks>
        internal static string Unused(string name, ICollection<string> taken)
        {
            // An empty name has no free variant, so it maps to null just as null does.
            if (string.IsNullOrEmpty(name))
                return null;
            // A name not yet taken, ignoring case, is kept exactly as given.
            if (taken == null || !Has(taken, name))
                return name;
            // Suffixes run from _2 to _999. If every one is taken the method returns null rather
            // than looping on.
            for (int n = 2; n < 1000; n++)
            {
                string suffix = "_" + n;
                // Only the stem is cut, never the suffix. A 39-character name with "_2" keeps 38
                // characters plus the suffix, 40 in all, which matches the 40-character prompt
                // limit.
                string stem = name.Length + suffix.Length > 40
                    ? name.Substring(0, 40 - suffix.Length)
                    : name;
                if (!Has(taken, stem + suffix))
                    return stem + suffix;
            }
            // Null here means no free name was found, and callers must handle it.
            return null;
        }

        private static bool Has(ICollection<string> taken, string name)
        {
            // The match ignores case, so "tower" blocks "Tower". Each lookup walks the whole
            // collection.
            foreach (string t in taken)
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // ===== Grading: flattening the ground a machine is spawned on =====

        /// <summary>
        /// The size a part reads as through a frame, on its object axes: <paramref name="columns"/> is the
        /// frame's own matrix - nine floats, column vectors by column - and each column must lie along one
        /// axis (within <see cref="AxisTolerance"/>), no two on the same axis. The part's size along each
        /// column is scaled by that column's length and written to the axis it lies on. Refuses a frame
        /// whose columns are degenerate, lean off their axis, or share one.
        /// </summary>
        internal static bool Aligned(float[] columns, float sx, float sy, float sz,
                                     out float ax, out float ay, out float az)
        {
            // The outs are zeroed first, so every refusal leaves 0,0,0 rather than unassigned
            // values.
            ax = ay = az = 0f;
            if (columns == null || columns.Length < 9)
                return false;
            float[] size = { sx, sy, sz };
            float[] read = new float[3];
            bool[] seen = new bool[3];
            for (int i = 0; i < 3; i++)
            {
                // Column i of the frame sits at indices 3i..3i+2. It carries the part's size along
                // its own axis i.
                float x = columns[i * 3];
                float y = columns[i * 3 + 1];
                float z = columns[i * 3 + 2];
                // A NaN in any component makes mag NaN. A near-zero column is degenerate, and the
                // frame is refused in both cases.
                float mag = (float)Math.Sqrt(x * x + y * y + z * z);
                if (float.IsNaN(mag) || mag < 1e-4f)
                    return false;
                // The axis is the component with the largest magnitude. On ties x wins over y, and
                // y over z.
                int o = Math.Abs(x) >= Math.Abs(y) && Math.Abs(x) >= Math.Abs(z) ? 0
                    : Math.Abs(y) >= Math.Abs(z) ? 1 : 2;
                // The largest off-axis component is the lean. It is compared against mag, so the
                // test does not depend on the column's scale.
                float cross = o == 0 ? Math.Max(Math.Abs(y), Math.Abs(z))
                    : o == 1 ? Math.Max(Math.Abs(x), Math.Abs(z))
                    : Math.Max(Math.Abs(x), Math.Abs(y));
                // Two columns on one axis would leave another axis unread, so a repeated axis
                // refuses the frame.
                if (cross > AxisTolerance * mag || seen[o])
                    return false;
                seen[o] = true;
                // Example: column 0 = (0, 2, 0) with sx = 1.5 writes 3 to the y axis. Sign and
                // mirroring are dropped by Abs.
                read[o] = Math.Abs(size[i]) * mag;
            }
            ax = read[0];
            ay = read[1];
            az = read[2];
            // A zero input size leaves a zero extent, so the frame is refused even when it is
            // aligned.
            return ax > 0f && ay > 0f && az > 0f;
        }

        /// <summary>An axis-aligned box, read in object space: relative to the machine's body origin.</summary>
        internal sealed class Box
        {
            /// <summary>Only boxes of the same group merge.</summary>
            public int Group;
            /// <summary>
            /// X, Y, Z are the centre, and SX, SY, SZ are full sizes, not half-sizes.
            /// </summary>
            public float X, Y, Z, SX, SY, SZ;
            /// <summary>How many boxes were merged into this one.</summary>
            public int Members = 1;
            public float Volume => SX * SY * SZ;
            public float Min(int axis) => Centre(axis) - Size(axis) * 0.5f;
            public float Max(int axis) => Centre(axis) + Size(axis) * 0.5f;

            public float Centre(int axis) => axis == 0 ? X : axis == 1 ? Y : Z;
            public float Size(int axis) => axis == 0 ? SX : axis == 1 ? SY : SZ;
        }

        /// <summary>True when one box lies, within <see cref="Tolerance"/>, wholly inside another.</summary>
        internal static bool Inside(Box inner, Box outer)
        {
            // A box is inside when every axis's span fits within the other's span grown by
            // Tolerance on both ends.
            for (int a = 0; a < 3; a++)
                if (inner.Min(a) < outer.Min(a) - Tolerance || inner.Max(a) > outer.Max(a) + Tolerance)
                    return false;
            return true;
        }

        /// <summary>True when two boxes of the same group make one seat: they are nested, or they match in
        /// every axis but one and reach each other in that one. Boxes that differ in more than one axis stay
        /// separate.</summary>
        internal static bool Mergeable(Box a, Box b)
        {
            // Boxes in different groups never merge, even when they overlap.
            if (a == null || b == null || a.Group != b.Group)
                return false;
            if (Inside(a, b) || Inside(b, a))
                return true;
            // This holds the single axis on which the boxes differ. It stays -1 while all axes
            // match.
            int different = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                // An axis matches when both its centre and its size agree within Tolerance.
                bool footprint = Math.Abs(a.Centre(axis) - b.Centre(axis)) <= Tolerance
                    && Math.Abs(a.Size(axis) - b.Size(axis)) <= Tolerance;
                if (footprint)
                    continue;
                // A second differing axis means the union would cover empty space, so the boxes
                // are kept apart.
                if (different >= 0)
                    return false;
                different = axis;
            }
            // All three axes match, so the two boxes are the same shape.
            if (different < 0)
                return true;
            // On the differing axis the spans must touch or overlap, allowing a gap of up to
            // Tolerance. A wider gap keeps them apart.
            return a.Min(different) <= b.Max(different) + Tolerance
                && b.Min(different) <= a.Max(different) + Tolerance;
        }

        /// <summary>The two boxes joined into the box that bounds both, keeping the first one's group and
        /// adding up their members.</summary>
        internal static Box Union(Box a, Box b)
        {
            // The bounds are taken from min and max on each axis, and the centre and size are
            // rebuilt from them.
            float[] lo = new float[3];
            float[] hi = new float[3];
            for (int axis = 0; axis < 3; axis++)
            {
                lo[axis] = Math.Min(a.Min(axis), b.Min(axis));
                hi[axis] = Math.Max(a.Max(axis), b.Max(axis));
            }
            // The union keeps a's group. Mergeable only pairs boxes of the same group, so nothing
            // is lost.
            return new Box
            {
                Group = a.Group,
                X = (lo[0] + hi[0]) * 0.5f,
                Y = (lo[1] + hi[1]) * 0.5f,
                Z = (lo[2] + hi[2]) * 0.5f,
                SX = hi[0] - lo[0],
                SY = hi[1] - lo[1],
                SZ = hi[2] - lo[2],
                Members = a.Members + b.Members
            };
        }

        /// <summary>The row the keeper reads the body from: copies of the valid boxes, with mergeable ones
        /// (<see cref="Mergeable"/>) joined. A merge can make a combined box mergeable with another, so the
        /// pass repeats until nothing merges - bounded, so a row that never settles cannot hang.</summary>
        internal static List<Box> Merge(List<Box> boxes)
        {
            // The caller's boxes are never changed. Merging works on copies, and a null input
            // gives an empty list.
            var result = new List<Box>();
            if (boxes == null)
                return result;
            foreach (Box b in boxes)
            {
                // Boxes that are empty, negative or NaN are dropped. A NaN in any field makes the
                // sum NaN, so one test catches all six.
                if (b == null || b.SX <= 0f || b.SY <= 0f || b.SZ <= 0f ||
                    float.IsNaN(b.X + b.Y + b.Z + b.SX + b.SY + b.SZ))
                    continue;
                // Members is raised to at least 1, so the merged counts add up to the number of
                // boxes kept.
                result.Add(new Box
                {
                    Group = b.Group, X = b.X, Y = b.Y, Z = b.Z,
                    SX = b.SX, SY = b.SY, SZ = b.SZ,
                    Members = Math.Max(1, b.Members)
                });
            }
            bool changed = true;
            // The pass count is capped at PartsLeast (16), which bounds the work even if merges
            // keep happening.
            for (int pass = 0; changed && pass < PartsLeast; pass++)
            {
                changed = false;
                for (int i = 0; i < result.Count; i++)
                    for (int j = i + 1; j < result.Count; j++)
                        if (Mergeable(result[i], result[j]))
                        {
                            // The grown box takes i's slot, and j is removed so it is not counted
                            // twice.
                            result[i] = Union(result[i], result[j]);
                            result.RemoveAt(j);
                            // After j++ the scan resumes at i+1, because the grown box may now
                            // merge with boxes it had already passed.
                            j = i;
                            changed = true;
                        }
            }
            return result;
        }

        /// <summary>Index of the box whose gap to a point is smallest - zero inside any box, so the first
        /// box holding the point wins - or -1 for <paramref name="boxes"/> = <c>null</c>.</summary>
        internal static int Nearest(List<Box> boxes, float x, float y, float z)
        {
            // An empty list also gives -1.
            int best = -1;
            float bestGap = float.MaxValue;
            if (boxes == null)
                return best;
            for (int i = 0; i < boxes.Count; i++)
            {
                Box b = boxes[i];
                if (b == null)
                    continue;
                // The per-axis distance beyond the box's half-size is 0 when the point lies within
                // that span.
                float dx = Math.Max(0f, Math.Abs(x - b.X) - b.SX * 0.5f);
                float dy = Math.Max(0f, Math.Abs(y - b.Y) - b.SY * 0.5f);
                float dz = Math.Max(0f, Math.Abs(z - b.Z) - b.SZ * 0.5f);
                // The squared gap is enough for comparison and avoids a square root.
                float gap = dx * dx + dy * dy + dz * dz;
                // Strict less-than lets the earliest box win a tie, including several boxes at gap
                // 0.
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = i;
                }
            }
            return best;
        }
    }
}
