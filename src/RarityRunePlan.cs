/*
 * Samples an item's triangles into a point cloud, finds its principal axes and per-slice
 * cross-sections, and lays out letter slots from them. Make samples the mesh and then runs Frame
 * and Bin, which fill the Cloud that later queries read. Lay picks a layout by item kind and tier,
 * builds a backbone in the shared Path list, and Row or Ring turns it into Slot records appended
 * to the caller's list. Fit carries a slot onto the cloud's surface, and Bar derives a thin extra
 * slot beside one. Compose fills glyph and role arrays without using the geometry. Path, Spans and
 * the percentile buffer are static, so their contents only last until the next call that uses
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lays out rune letter slots on an item's surface, sampled as a point cloud,
    /// and composes the letter sequence written into them.
    /// </summary>
    internal static class RarityRunePlan
    {
        /// <summary>
        /// Kind codes that Lay switches on; any other value lays no slots.
        /// </summary>
        internal const int Blade = 0, Head = 1, Shaft = 2, Bow = 3, Stock = 4, Shield = 5;
        /// <summary>
        /// Role codes Compose writes for random letters, chosen by tier.
        /// </summary>
        internal const int Deco = 0, Fleck = 1, Gold = 2;
        /// <summary>
        /// Element and socket roles continue the numbering above, so after Compose a role array
        /// holds values from 0 to 4.
        /// </summary>
        internal const int ElementRole = 3;
        internal const int Socket = 4;
        internal const int WordRole = 5;
        /// <summary>
        /// Maximum letters per run, indexed by tier 0 to 4; Row given Counts[0] lays nothing.
        /// </summary>
        internal static readonly int[] Counts = { 0, 4, 7, 10, 12 };
        /// <summary>
        /// Letters in a shield's outer ring, indexed by tier the same way; Ring adds an inner ring
        /// of six from tier 3.
        /// </summary>
        internal static readonly int[] RingCounts = { 0, 6, 10, 14, 16 };
        /// <summary>
        /// Element letters, indexed by element; entries 0 to 2 are null, and Compose skips those
        /// elements as well as any index past the end.
        /// </summary>
        internal static readonly int[][] ElementGlyphs =
        {
            null, null, null,
            new[] { 5, 15 },
            new[] { 10, 8 },
            new[] { 2 },
            new[] { 9 },
            new[] { 3, 22 },
            new[] { 1 },
        };
        // Random letters by tier, then socket letters from the start, then the
        // element's letters centred in what is left.
        internal static void Compose(int count, int tier, int seed, int element, int[] sockets, int[] glyphs, int[] roles)
        {
            // Mixes the seed into a xorshift state; zero would stay zero forever under Next, so it
            // is replaced with a fixed nonzero value. unchecked lets the multiply wrap.
            uint s = unchecked((uint)(seed * (int)2654435761 + 12345)); if (s == 0) s = 0x9E3779B9;
            // prev holds the last random letter so neighbouring random letters never match.
            int prev = -1;
            for (int i = 0; i < count; i++)
            {
                int g = (int)(Next(ref s) % 24);
                // (g + 7) % 24 always differs from g, e.g. 20 becomes 3.
                if (g == prev) g = (g + 7) % 24;
                prev = g;
                glyphs[i] = g;
                // Tier 4 and up: all gold; tier 3: positions 2, 6, 10 and so on are flecks, the
                // rest deco; lower tiers: all deco.
                roles[i] = tier >= 4 ? Gold : (tier >= 3 && i % 4 == 2 ? Fleck : Deco);
            }
            // first ends as the count of socket letters written, which is where the non-socket
            // part begins.
            int first = 0;
            if (sockets != null)
                for (int k = 0; k < sockets.Length && first < count; k++)
                {
                    // Negative entries are empty sockets and take no position; writing stops once
                    // all count positions are used.
                    if (sockets[k] < 0) continue;
                    glyphs[first] = sockets[k]; roles[first] = Socket; first++;
                }
            // Element letters need a table entry and at least two positions after the sockets, so
            // at least one random letter survives.
            if (element >= 3 && element < ElementGlyphs.Length && ElementGlyphs[element] != null && count > first + 1)
            {
                // Tier 1 wants one element letter, tier 2 two, any other tier three.
                int wanted = tier == 1 ? 1 : (tier == 2 ? 2 : 3);
                wanted = Mathf.Min(wanted, count - first - 1);
                int free = count - first;
                // Example: count 7, sockets {4, -1, 11} fill positions 0 and 1 (first = 2); tier 2
                // and element 5 give wanted = min(2, 4) = 2, free = 5, start = 2 + 3 / 2 = 3, so
                // positions 3 and 4 get letter 2, cycling the one-entry pool.
                int start = first + (free - wanted) / 2;
                int[] pool = ElementGlyphs[element];
                for (int i = 0; i < wanted; i++)
                {
                    glyphs[start + i] = pool[i % pool.Length]; roles[start + i] = ElementRole;
                }
            }
        }
        /// <summary>
        /// Number of equal slices Bin cuts the long axis into.
        /// </summary>
        internal const int Bins = 64;
        /// <summary>
        /// Rough sample total Make spreads over the triangles by area.
        /// </summary>
        internal const int TargetSamples = 9000;
        /// <summary>
        /// Width-to-height ratio of a letter slot; Row and Ring also scale spacing and the inner
        /// ring's size by it.
        /// </summary>
        internal const float Aspect = 0.62f;
        internal const float Lift = 0.0009f;     // slot offset beyond the measured depth
        /// <summary>
        /// Used as the backbone point count for blade, flat-head and bow runs.
        /// </summary>
        internal const int BarGlyph = 24;
        internal const int Bleed = 8;

        const int ShaftFaces = 1;
        const int BowFaces = 2;
        const int LateralFaces = 3;

        /// <summary>
        /// One letter position: a patch at Centre facing Normal with letters upright along Up;
        /// Reach bounds the search along Normal in Surface, and K numbers the slot within its run.
        /// </summary>
        internal sealed class Slot
        {
            internal Vector3 Centre;
            internal Vector3 Normal;
            internal Vector3 Up;
            internal float Height, Width;
            internal float Reach;
            internal float Tolerance = 0.3f;    // accepted surface bump, times Width
            /// <summary>
            /// Stacked slots have Up along the run, so letters sit end to end; it also chooses the
            /// grid lines Bumpy tests and where Bar puts its bar.
            /// </summary>
            internal bool Stacked;
            internal int K;

            // Drag-fit: the slot at its nominal position, carried onto the cloud.
            internal Vector3[] Fitted;
            internal Vector3[] Underline;
        }

        /// <summary>
        /// Sampled surface with its principal frame and per-slice statistics; Make fills it through
        /// Frame and Bin, and the layout and fitting methods only read it.
        /// </summary>
        internal sealed class Cloud
        {
            /// <summary>
            /// P holds the points and N their count.
            /// </summary>
            internal Vector3[] P;
            internal int N;
            /// <summary>
            /// C is the centroid; A1, A2, A3 are unit axes from largest to smallest spread, forming
            /// a right-handed frame.
            /// </summary>
            internal Vector3 C, A1, A2, A3;
            /// <summary>
            /// Each point's coordinates along A1, A2 and A3 relative to C, indexed like P.
            /// </summary>
            internal float[] S0, S1, S2;
            /// <summary>
            /// Lo and Hi bound S0; Size is one slice's length.
            /// </summary>
            internal float Lo, Hi, Size;
            /// <summary>
            /// Indices into P for each slice, slice 0 at Lo.
            /// </summary>
            internal int[][] Members;

            /// <summary>
            /// Per slice: W and T are the 1st-to-99th percentile spans along A2 and A3, C2 and C3
            /// the midpoints of those spans.
            /// </summary>
            internal float[] W, T, C2, C3;
            /// <summary>
            /// Each slice's midpoint along A1, ascending, so Interp can use it as its x table.
            /// </summary>
            internal float[] Centres;
        }

        internal static Cloud Make(List<Vector3> corners, float total)
        {
            var list = new List<Vector3>(TargetSamples + corners.Count);
            // step is the area one extra sample stands for; when total is the summed triangle
            // area, samples add up to about TargetSamples plus the corners.
            float step = total / TargetSamples;
            // Leftover corners that do not complete a triangle are skipped.
            for (int t = 0; t + 2 < corners.Count; t += 3)
            {
                var a = corners[t];
                var b = corners[t + 1];
                var c = corners[t + 2];
                // Corners are always kept, so small triangles still appear.
                list.Add(a); list.Add(b); list.Add(c);
                float area = 0.5f * Vector3.Cross(b - a, c - a).magnitude;
                // Extra samples scale with area, capped at 400 per triangle; step 0.0001 and area
                // 0.005 give 50.
                int add = Mathf.Min(400, Mathf.RoundToInt(area / step));
                for (int i = 0; i < add; i++)
                {
                    // Two fixed-step sequences spread (u, v) evenly over the unit square without
                    // randomness, so one mesh always yields the same cloud.
                    float u = (i * 0.6180339f + 0.31f) % 1f, v = (i * 0.7548777f + 0.57f) % 1f;
                    // Points past the diagonal are folded back so they land inside triangle a, b,
                    // c.
                    if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                    list.Add(a + (b - a) * u + (c - a) * v);
                }
            }
            var cloud = new Cloud { P = list.ToArray() };
            cloud.N = cloud.P.Length;
            // Frame must run before Bin, which projects onto the axes Frame sets.
            Frame(cloud);
            Bin(cloud);
            return cloud;
        }

        // eigen -----------------------------------------------------------

        internal static void Frame(Cloud cloud)
        {
            // Centroid, then unnormalised covariance sums; a common scale leaves the eigenvectors
            // and the order of eigenvalues unchanged, and only those are used.
            var c = Vector3.zero;
            for (int i = 0; i < cloud.N; i++) c += cloud.P[i];
            c /= cloud.N;

            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            for (int i = 0; i < cloud.N; i++)
            {
                var d = cloud.P[i] - c;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }
            // a is the symmetric covariance matrix and v gathers the rotations; at the end v's
            // columns are eigenvectors and a's diagonal their eigenvalues.
            var a = new double[,] { { xx, xy, xz }, { xy, yy, yz }, { xz, yz, zz } };
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

            // Cyclic Jacobi over the pairs (0,1), (0,2), (1,2): at most 32 sweeps, ending early
            // once the off-diagonal magnitudes sum below 1e-12.
            for (int sweep = 0; sweep < 32; sweep++)
            {
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-12) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        // Entries already near zero are skipped, which also keeps phi's division
                        // safe.
                        if (Math.Abs(a[p, q]) < 1e-15) continue;
                        // phi = (a_qq − a_pp) / (2 a_pq), and t is the smaller root of t² +
                        // 2·phi·t − 1 = 0, the tangent of the angle that zeroes a[p, q] under the
                        // updates below.
                        double phi = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(phi) / (Math.Abs(phi) + Math.Sqrt(phi * phi + 1));
                        // Math.Sign(0) is 0, which would give t = 0; equal diagonals need a 45°
                        // turn instead.
                        if (phi == 0) t = 1;
                        // cos and sin of the rotation angle from its tangent.
                        double co = 1 / Math.Sqrt(t * t + 1), si = t * co;
                        // The rotation is applied to a's columns, then its rows, then v's columns,
                        // so a stays similar to the covariance and v accumulates the product.
                        for (int i = 0; i < 3; i++)
                        {
                            double ap = a[i, p], aq = a[i, q];
                            a[i, p] = co * ap - si * aq; a[i, q] = si * ap + co * aq;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            double ap = a[p, i], aq = a[q, i];
                            a[p, i] = co * ap - si * aq; a[q, i] = si * ap + co * aq;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            double vp = v[i, p], vq = v[i, q];
                            v[i, p] = co * vp - si * vq; v[i, q] = si * vp + co * vq;
                        }
                    }
            }

            // Long axis, then the next-widest axis.
            int i1 = 0;
            // Ties go to the lower index.
            for (int i = 1; i < 3; i++) if (a[i, i] > a[i1, i1]) i1 = i;
            int i2 = -1;
            for (int i = 0; i < 3; i++)
            {
                if (i == i1) continue;
                if (i2 < 0 || a[i, i] > a[i2, i2]) i2 = i;
            }
            cloud.C = c;
            cloud.A1 = new Vector3((float)v[0, i1], (float)v[1, i1], (float)v[2, i1]).normalized;
            cloud.A2 = new Vector3((float)v[0, i2], (float)v[1, i2], (float)v[2, i2]).normalized;
            // A3 comes from the cross product rather than the third eigenvector, so the frame is
            // right-handed whatever signs the solver produced.
            cloud.A3 = Vector3.Cross(cloud.A1, cloud.A2).normalized;
        }

        internal static void Bin(Cloud cloud)
        {
            // Projects each point into the frame, cuts the A1 span into Bins slices and summarises
            // each slice's cross-section.
            int count = cloud.N;
            cloud.S0 = new float[count]; cloud.S1 = new float[count]; cloud.S2 = new float[count];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                var d = cloud.P[i] - cloud.C;
                cloud.S0[i] = Vector3.Dot(d, cloud.A1);
                cloud.S1[i] = Vector3.Dot(d, cloud.A2);
                cloud.S2[i] = Vector3.Dot(d, cloud.A3);
                lo = Mathf.Min(lo, cloud.S0[i]); hi = Mathf.Max(hi, cloud.S0[i]);
            }
            cloud.Lo = lo; cloud.Hi = hi;
            // Size has a floor of 1e-6 so a cloud with no A1 extent does not divide by zero; a
            // span of 1.28 gives slices of 0.02.
            cloud.Size = Mathf.Max(1e-6f, (hi - lo) / Bins);

            // Counting sort: counts sizes each Members array, is reset to zero, then serves as the
            // fill cursor, so each slice lists its indices in ascending order.
            var counts = new int[Bins];
            var bin = new int[count];
            for (int i = 0; i < count; i++)
            {
                // A point at Hi gives exactly Bins and is clamped into the last slice; S0 = Lo +
                // 0.05 with Size 0.02 gives slice 2.
                int b = Mathf.Clamp((int)((cloud.S0[i] - lo) / cloud.Size), 0, Bins - 1);
                bin[i] = b; counts[b]++;
            }
            cloud.Members = new int[Bins][];
            for (int b = 0; b < Bins; b++) { cloud.Members[b] = new int[counts[b]]; counts[b] = 0; }
            for (int i = 0; i < count; i++) { int b = bin[i]; cloud.Members[b][counts[b]++] = i; }

            cloud.W = new float[Bins]; cloud.T = new float[Bins];
            cloud.C2 = new float[Bins]; cloud.C3 = new float[Bins];
            cloud.Centres = new float[Bins];
            var known = new bool[Bins];
            for (int b = 0; b < Bins; b++)
            {
                cloud.Centres[b] = lo + (b + 0.5f) * cloud.Size;
                var m = cloud.Members[b];
                if (m.Length == 0) continue;
                known[b] = true;
                // Percentiles 1 and 99 rather than min and max keep a few stray points from
                // widening a slice.
                float q1 = Pct(cloud.S1, m, 1), q99 = Pct(cloud.S1, m, 99);
                float r1 = Pct(cloud.S2, m, 1), r99 = Pct(cloud.S2, m, 99);
                cloud.W[b] = q99 - q1; cloud.T[b] = r99 - r1;
                cloud.C2[b] = 0.5f * (q1 + q99); cloud.C3[b] = 0.5f * (r1 + r99);
            }
            // An empty slice copies the nearest filled one, the lower slice winning at equal
            // distance.
            for (int b = 0; b < Bins; b++)
            {
                if (known[b]) continue;
                int near = -1;
                for (int s = 1; s < Bins && near < 0; s++)
                {
                    if (b - s >= 0 && known[b - s]) near = b - s;
                    else if (b + s < Bins && known[b + s]) near = b + s;
                }
                if (near < 0) continue;
                cloud.W[b] = cloud.W[near]; cloud.T[b] = cloud.T[near];
                cloud.C2[b] = cloud.C2[near]; cloud.C3[b] = cloud.C3[near];
            }
        }

        /// <summary>
        /// Shared backbone: a Lay case or Line fills it right before Row, and Row and At read it.
        /// </summary>
        static readonly List<Vector3> Path = new List<Vector3>(64);
        /// <summary>
        /// Shared list for medians and percentiles; Median clears it, so a caller's data left there
        /// is lost when Median runs.
        /// </summary>
        static readonly List<float> Spans = new List<float>(64);

        /// <summary>
        /// Sort buffer for every percentile; it grows to twice the needed size when too small, and
        /// each call overwrites the last one's values.
        /// </summary>
        static float[] _scratch = new float[16384];

        /// <summary>
        /// Copies the member values into _scratch, so the source array is never reordered.
        /// </summary>
        static float Pct(float[] values, int[] members, float p)
        {
            int n = members.Length;
            // An empty set yields 0.
            if (n == 0) return 0;
            if (_scratch.Length < n) _scratch = new float[n * 2];
            for (int i = 0; i < n; i++) _scratch[i] = values[members[i]];
            return Sorted(n, p);
        }
        static float Pct(List<float> values, float p)
        {
            int n = values.Count;
            if (n == 0) return 0;
            if (_scratch.Length < n) _scratch = new float[n * 2];
            for (int i = 0; i < n; i++) _scratch[i] = values[i];
            return Sorted(n, p);
        }
        static float Sorted(int n, float p)
        {
            Array.Sort(_scratch, 0, n);
            // Interpolates between neighbouring order statistics: n = 5 and p = 99 give idx 3.96,
            // 96% of the way from the 4th smallest to the 5th; p = 50 with n = 4 averages the 2nd
            // and 3rd.
            float idx = p / 100f * (n - 1);
            int i0 = Mathf.Clamp((int)idx, 0, n - 1), i1 = Mathf.Min(i0 + 1, n - 1);
            return Mathf.Lerp(_scratch[i0], _scratch[i1], idx - i0);
        }

        static float Median(float[] values, int from, int to)
        {
            // Median of values from index from up to but not including to, going through Spans; an
            // empty range gives 0.
            Spans.Clear();
            for (int i = from; i < to; i++) Spans.Add(values[i]);
            float m = Pct(Spans, 50f);
            Spans.Clear();
            return m;
        }

        static float Interp(float x, float[] xs, float[] ys)
        {
            // Piecewise-linear lookup in ascending xs; x beyond either end takes the end value
            // instead of extrapolating, and the Max below guards equal neighbouring xs.
            if (x <= xs[0]) return ys[0];
            int n = xs.Length;
            if (x >= xs[n - 1]) return ys[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                if (x <= xs[i + 1])
                {
                    float u = (x - xs[i]) / Mathf.Max(1e-9f, xs[i + 1] - xs[i]);
                    return Mathf.Lerp(ys[i], ys[i + 1], u);
                }
            }
            return ys[n - 1];
        }

        static Vector3 World(Cloud cloud, float x, float y, float z)
        {
            // Maps frame coordinates along A1, A2, A3 back to world space.
            return cloud.C + cloud.A1 * x + cloud.A2 * y + cloud.A3 * z;
        }

        /// <summary>
        /// The head end and the head's length: follow the end that gets fatter
        /// outward through the outer bins; count while the extent stays clearly
        /// wider than the shaft and tapers back towards it after that.
        /// </summary>
        static int HeadEnd(Cloud cloud)
        {
            // Compares the outer twelve slices at each end (a fifth of 64, at least 2) by their
            // largest W·T, a rough cross-section area; returns +1 for the Hi end, -1 for Lo, and a
            // tie goes to Hi.
            int probe = Mathf.Max(2, Bins / 5);
            float lowerOut = 0f, upperOut = 0f;
            for (int k = 0; k < probe; k++)
            {
                lowerOut = Mathf.Max(lowerOut, cloud.W[k] * cloud.T[k]);
                upperOut = Mathf.Max(upperOut, cloud.W[Bins - 1 - k] * cloud.T[Bins - 1 - k]);
            }
            return upperOut >= lowerOut ? 1 : -1;
        }

        static int HeadLength(Cloud cloud, int end, out float widthMedian, out float thicknessMedian)
        {
            // Slices 22 to 40 stand for the shaft; their medians are also returned through the out
            // parameters.
            int body0 = Bins * 35 / 100, body1 = Bins * 65 / 100;
            widthMedian = Median(cloud.W, body0, body1);
            thicknessMedian = Median(cloud.T, body0, body1);
            int count = 0; bool seen = false;
            // Walking in from the head end, slices over 1.5 times the shaft in width or thickness
            // are head; after the first such slice the walk stops at the first slice within 1.12
            // times on both, counting the taper between. With a width median of 0.02, widths 0.05,
            // 0.05, 0.028, 0.021 count 3.
            for (int k = 0; k < Bins; k++)
            {
                int b = end > 0 ? Bins - 1 - k : k;
                bool wide = cloud.W[b] > widthMedian * 1.5f || cloud.T[b] > thicknessMedian * 1.5f;
                if (wide) { seen = true; count++; continue; }
                if (seen && cloud.W[b] <= widthMedian * 1.12f && cloud.T[b] <= thicknessMedian * 1.12f) break;
                count++;
            }
            // Narrow slices before the first wide one count too; if none is ever wide, or the
            // shape never narrows back, the count reaches Bins.
            return count;
        }

        /// <summary>
        /// A backbone along the body's long axis between two positions, following
        /// the centre of each bin's cross-section.
        /// </summary>
        static void Line(Cloud cloud, float a, float b, int points)
        {
            // Points evenly spaced in A1 from a to b, each placed at the slice cross-section
            // centre by interpolating C2 and C3; points must be at least 2, and the a-to-b order
            // is the order Row lays letters in.
            Path.Clear();
            for (int i = 0; i < points; i++)
            {
                float s = Mathf.Lerp(a, b, i / (float)(points - 1));
                Path.Add(World(cloud, s, Interp(s, cloud.Centres, cloud.C2), Interp(s, cloud.Centres, cloud.C3)));
            }
        }

        internal static void Lay(Cloud cloud, int kind, int tier, List<Slot> into)
        {
            // Appends slots for one item kind after whatever into already holds; a case that
            // cannot find its feature returns without laying slots.
            int countMax = Counts[tier];
            float len = cloud.Hi - cloud.Lo;
            switch (kind)
            {
                case Blade:
                {
                    // Longest run where the body is clearly flat.
                    int bestStart = -1, bestEnd = -1;
                    float widest = 0f;
                    for (int b = 0; b < Bins; b++) widest = Mathf.Max(widest, cloud.W[b]);
                    int runStart = -1;
                    for (int b = 0; b <= Bins; b++)
                    {
                        // A slice is flat when its width is at least 2.2 times its thickness and
                        // at least 30% of the widest; the loop runs one step past the end so a run
                        // reaching the last slice closes.
                        bool flat = b < Bins && cloud.W[b] / Mathf.Max(cloud.T[b], 1e-5f) >= 2.2f && cloud.W[b] >= widest * 0.30f;
                        if (flat && runStart < 0) runStart = b;
                        if (!flat && runStart >= 0)
                        {
                            // A later run wins only when strictly longer, so the earliest of equal
                            // runs is kept.
                            if (bestStart < 0 || (b - 1 - runStart) > (bestEnd - bestStart))
                            { bestStart = runStart; bestEnd = b - 1; }
                            runStart = -1;
                        }
                    }
                    if (bestStart < 0) break;

                    // True when the run's gap to the Hi end is no bigger than its gap to Lo.
                    bool headward = (Bins - 1 - bestEnd) <= bestStart;
                    float runLen = (bestEnd - bestStart + 1) * cloud.Size;
                    float regionLo = cloud.Lo + bestStart * cloud.Size;
                    float regionHi = cloud.Lo + (bestEnd + 1) * cloud.Size;
                    // The backbone starts 9% into the run from the end facing the item's middle
                    // and stops 22% short of the end facing the nearer tip; a 0.8-long run near Lo
                    // spans from 0.072 below its top to 0.176 above its bottom.
                    float t0 = headward ? regionLo + runLen * 0.09f : regionHi - runLen * 0.09f;
                    float t1 = headward ? regionHi - runLen * 0.22f : regionLo + runLen * 0.22f;
                    Line(cloud, t0, t1, BarGlyph);

                    // Slices centred inside the backbone span give the median width and thickness;
                    // with none, the median is 0 and Row lays nothing.
                    float barLo = Mathf.Min(t0, t1), barHi = Mathf.Max(t0, t1);
                    Spans.Clear();
                    for (int b = 0; b < Bins; b++)
                        if (cloud.Centres[b] >= barLo && cloud.Centres[b] <= barHi) Spans.Add(cloud.W[b]);
                    float wBody = Pct(Spans, 50f);
                    Spans.Clear();
                    for (int b = 0; b < Bins; b++)
                        if (cloud.Centres[b] >= barLo && cloud.Centres[b] <= barHi) Spans.Add(cloud.T[b]);
                    float thickness = Pct(Spans, 50f) * 1.5f + 0.01f;
                    Spans.Clear();

                    Row(cloud, countMax, wBody * 0.44f, false, 0, thickness, 0, into);
                    break;
                }
                case Head:
                {
                    // HeadLength's out values are shaft medians; the head's own size is measured
                    // below as wAll and tAll.
                    int end = HeadEnd(cloud);
                    float wHead, tHead;
                    int headBins = HeadLength(cloud, end, out wHead, out tHead);
                    // Zero slices or the whole length means no head was found.
                    if (headBins <= 0 || headBins >= Bins) break;

                    int first = end > 0 ? Bins - headBins : 0;
                    int last = end > 0 ? Bins - 1 : headBins - 1;
                    // Shaft centre line along A2.
                    float middle = Median(cloud.C2, Bins * 35 / 100, Bins * 65 / 100);
                    float wAll = Median(cloud.W, first, last + 1), tAll = Median(cloud.T, first, last + 1);
                    if (wAll / Mathf.Max(tAll, 1e-5f) > 2.5f)
                    {
                        // Flat head: the run climbs the head's middle across the
                        // body axis, from past the shaft's width to 88% of the
                        // head's reach.
                        Spans.Clear();
                        for (int b = first; b <= last; b++)
                            foreach (int i in cloud.Members[b]) Spans.Add(cloud.S1[i] - middle);
                        // sign is the side of the shaft the head mostly extends to; flipping makes
                        // that side positive so the 98th percentile gives its reach.
                        float sign = Pct(Spans, 50f) >= 0f ? 1f : -1f;
                        for (int j = 0; j < Spans.Count; j++) Spans[j] *= sign;
                        float topUp = Pct(Spans, 98f);
                        Spans.Clear();
                        float fromS = middle + sign * wHead * 1.25f, toS = middle + sign * topUp * 0.88f;
                        // Half-thickness of each A2 slab that gathers head points: a thirtieth of
                        // the run plus 0.002.
                        float tube = Mathf.Abs(toS - fromS) / 30f + 0.002f;
                        Path.Clear();
                        var halfs = new List<float>(BarGlyph);
                        List<float> byHeight = new List<float>(256), side = new List<float>(256);
                        // For each of 24 heights across the head, the backbone point sits between
                        // the slab's 3rd and 97th percentile S0 at its median S2; slabs under
                        // three points are skipped, so Path may hold fewer than 24 points.
                        for (int i = 0; i < BarGlyph; i++)
                        {
                            float s1 = Mathf.Lerp(fromS, toS, i / (float)(BarGlyph - 1));
                            byHeight.Clear(); side.Clear();
                            for (int b = first; b <= last; b++)
                            {
                                foreach (int gi in cloud.Members[b])
                                {
                                    if (Mathf.Abs(cloud.S1[gi] - s1) >= tube) continue;
                                    byHeight.Add(cloud.S0[gi]); side.Add(cloud.S2[gi]);
                                }
                            }
                            if (byHeight.Count < 3) continue;
                            float lo = Pct(byHeight, 3f), hi = Pct(byHeight, 97f), mid = Pct(side, 50f);
                            Path.Add(World(cloud, 0.5f * (lo + hi), s1, mid));
                            // Records each slab's full S0 spread; the 20th percentile, halved and
                            // capped at a third of the run, becomes the letter height, so the
                            // narrower parts govern.
                            halfs.Add(hi - lo);
                        }
                        if (halfs.Count < 2) break;
                        float halfWidth = Mathf.Min(Pct(halfs, 20f) * 0.5f, Mathf.Abs(toS - fromS) / 3f);
                        // Reach is 2.5 times the shaft thickness plus 0.01.
                        Row(cloud, countMax, halfWidth, false, 0, tHead * 2.5f + 0.01f, 0, into);
                    }
                    else
                    {
                        // Thick head: a stacked run on the body just behind the head.
                        float tipEdge, selfEdge;
                        // The run begins 2% of the length past the head on the shaft side and
                        // extends 24% further, away from the head.
                        if (end > 0)
                        {
                            tipEdge = cloud.Lo + first * cloud.Size - len * 0.02f;
                            selfEdge = tipEdge - len * 0.24f;
                        }
                        else
                        {
                            tipEdge = cloud.Lo + (last + 1) * cloud.Size + len * 0.02f;
                            selfEdge = tipEdge + len * 0.24f;
                        }
                        Line(cloud, tipEdge, selfEdge, 16);
                        // Height is the smaller shaft measure so letters fit the narrow face; half
                        // the positions, rounded up and at least one, each carry four faces, e.g.
                        // countMax 7 gives 16 slots.
                        float half = Mathf.Min(wHead, tHead);
                        Row(cloud, Mathf.Max(1, (countMax + 1) / 2), half, true, BowFaces, half * 1.5f, 0, into);
                    }
                    break;
                }
                case Shaft:
                {
                    // Along the shaft, clear of the head.
                    int end = HeadEnd(cloud);
                    float wHead, tHead;
                    int headBins = HeadLength(cloud, end, out wHead, out tHead);
                    float shaftEnd, shaftStart;
                    if (end > 0)
                    {
                        // Head at Hi: the run begins 3% of the length below the head and ends at
                        // whichever is farther from it, 55% of the length from Hi or 30% past the
                        // start.
                        shaftEnd = cloud.Hi - headBins * cloud.Size - len * 0.03f;
                        shaftStart = Mathf.Min(cloud.Hi - len * 0.55f, shaftEnd - len * 0.30f);
                    }
                    else
                    {
                        // Mirror case for a head at Lo.
                        shaftEnd = cloud.Lo + headBins * cloud.Size + len * 0.03f;
                        shaftStart = Mathf.Max(cloud.Lo + len * 0.55f, shaftEnd + len * 0.30f);
                    }
                    // Running from the head side puts the first letter next to the head.
                    Line(cloud, shaftEnd, shaftStart, 32);
                    float shaftWidth = Mathf.Min(wHead, tHead);
                    // Marks where this call's slots begin, so only they get the looser tolerance.
                    int before = into.Count;
                    Row(cloud, countMax, shaftWidth * 1.12f, true, 0, shaftWidth * 1.5f, 0, into);
                    // Shaft slots accept a bumpier surface.
                    for (int i = before; i < into.Count; i++) into[i].Tolerance = 0.45f;
                    break;
                }
                case Stock:
                {
                    // A straight run on the narrower half, towards its end.
                    int end = HeadEnd(cloud);
                    // Positions 40% and 8% of the length in from the end opposite the head.
                    float visibleEnd = end > 0 ? cloud.Lo + len * 0.4f : cloud.Hi - len * 0.4f;
                    float extreme = end > 0 ? cloud.Lo + len * 0.08f : cloud.Hi - len * 0.08f;
                    Path.Clear();
                    var heights = new List<float>(32);
                    List<float> sides = new List<float>(32), uppers = new List<float>(32);
                    for (int i = 0; i < 32; i++)
                    {
                        // 32 samples; empty slices are skipped, and each kept one gives median
                        // side and upper offsets and its 5th-to-95th S2 spread.
                        float s = Mathf.Lerp(visibleEnd, extreme, i / 31f);
                        int b = Mathf.Clamp((int)((s - cloud.Lo) / cloud.Size), 0, Bins - 1);
                        var m = cloud.Members[b];
                        if (m.Length == 0) continue;
                        sides.Add(Pct(cloud.S1, m, 50)); uppers.Add(Pct(cloud.S2, m, 50));
                        heights.Add(Pct(cloud.S2, m, 95) - Pct(cloud.S2, m, 5));
                    }
                    if (heights.Count < 2) break;
                    // The run is a straight segment at the medians over all samples, not following
                    // any bend.
                    float middle0 = Pct(sides, 50f), middleZ = Pct(uppers, 50f);
                    Path.Add(World(cloud, visibleEnd, middle0, middleZ));
                    Path.Add(World(cloud, extreme, middle0, middleZ));
                    float half = Pct(heights, 50f);
                    // Letters are half the median spread tall on the ±A2 faces, reaching 1.5 times
                    // the spread.
                    Row(cloud, countMax, half * 0.5f, false, ShaftFaces, half * 1.5f, 0, into);
                    break;
                }
                case Bow:
                {
                    // Two stacked runs, one towards each end, following the
                    // body's centre line.
                    var sides = new List<float>(Bins); var uppers = new List<float>(Bins);
                    var halfH = new List<float>(Bins); var halfW = new List<float>(Bins);
                    var centres = new List<float>(Bins);
                    for (int b = 0; b < Bins; b++)
                    {
                        var m = cloud.Members[b];
                        // Slices under four points are dropped; kept centres stay ascending, as
                        // Interp needs.
                        if (m.Length < 4) continue;
                        centres.Add(cloud.Centres[b]);
                        sides.Add(Pct(cloud.S1, m, 50)); uppers.Add(Pct(cloud.S2, m, 50));
                        halfW.Add(Pct(cloud.S1, m, 85) - Pct(cloud.S1, m, 15));
                        halfH.Add(Pct(cloud.S2, m, 90) - Pct(cloud.S2, m, 10));
                    }
                    if (centres.Count < 4) break;
                    var positions = centres.ToArray(); var ys = sides.ToArray(); var zs = uppers.ToArray();
                    // Run fractions are of the kept slices' span only.
                    float ulo = positions[0], uspan = positions[positions.Length - 1] - ulo;
                    // Height is 1.3 times the median 10-to-90 S2 spread; reach is 1.2 times the
                    // median 15-to-85 S1 spread plus 0.004.
                    float height = Pct(halfH, 50f) * 1.3f, across = Pct(halfW, 50f) * 1.2f + 0.004f;
                    // Half the tier's count rounded up, but never under two positions.
                    int rowCount = Mathf.Max(2, (countMax + 1) / 2);
                    for (int group = 0; group < 2; group++)
                    {
                        // Run 0 goes from 40% to 10% of the span, run 1 from 60% to 90%, both
                        // starting near the middle and heading outward.
                        float from = group == 0 ? 0.4f : 0.6f, to = group == 0 ? 0.1f : 0.9f;
                        Path.Clear();
                        for (int i = 0; i < BarGlyph; i++)
                        {
                            float u = ulo + uspan * Mathf.Lerp(from, to, i / (BarGlyph - 1f));
                            Path.Add(World(cloud, u, Interp(u, positions, ys), Interp(u, positions, zs)));
                        }
                        // Adding 100 per group keeps the two runs' keys apart while a run has
                        // fewer than 100 positions.
                        Row(cloud, rowCount, height, true, LateralFaces, across, 100 * group, into);
                    }
                    break;
                }
                case Shield:
                {
                    // Rings of letters round the face.
                    Ring(cloud, tier, into);
                    break;
                }
            }
        }


        /// <summary>
        /// Triples of indices into a 3x3 grid stored as row * 3 + col, read three at a time by
        /// Bumpy.
        /// </summary>
        static readonly int[] Across = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };      // columns 0,1,2 per row
        static readonly int[] Along = { 0, 3, 6, 1, 4, 7, 2, 5, 8 };       // rows 0,1,2 per column

        static float Bumpy(float[] heights, bool[] known, bool stacked)
        {
            // For each triple with all heights known, |h0 − 2·h1 + h2| is how far the middle point
            // leaves the line through the ends; 0.001, 0.004, 0.001 gives 0.006. For Row slots
            // either choice tests lines along the run.
            var order = stacked ? Along : Across;
            float worst = 0;
            for (int i = 0; i < order.Length; i += 3)
            {
                int a = order[i], m = order[i + 1], z = order[i + 2];
                if (!known[a] || !known[m] || !known[z]) continue;
                worst = Mathf.Max(worst, Mathf.Abs(heights[a] - 2f * heights[m] + heights[z]));
            }
            return worst;
        }

        /// <summary>
        /// Carry a slot's 3x3 grid onto the cloud: each point moves to the
        /// outermost surface found along the slot's normal; points without a hit
        /// move by the mean of the others. Returns null when fewer than five
        /// points hit, or, when strict, when the surface bumps more than the
        /// slot's tolerance.
        /// </summary>
        internal static Vector3[] Fit(Cloud cloud, Slot slot, bool strict)
        {
            // Width axis; for a Row slot it equals the run direction.
            var bar = Vector3.Cross(slot.Normal, slot.Up);
            // Search radius around each grid ray: 22% of the larger side.
            float tube = Mathf.Max(slot.Width, slot.Height) * 0.22f;
            var grid = new Vector3[9];
            var heights = new float[9];
            var known = new bool[9];
            int lit = 0; float rigid = 0;
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    int i = row * 3 + col;
                    // Corners, edge midpoints and centre of the slot rectangle, rows along Up and
                    // columns along bar.
                    var point = slot.Centre + bar * ((col - 1) * 0.5f * slot.Width)
                        + slot.Up * ((row - 1) * 0.5f * slot.Height);
                    grid[i] = point;
                    float along;
                    // A miss leaves the point unknown, out of both lit and the mean.
                    if (!Surface(cloud, point, slot.Normal, slot.Reach, tube, out along)) continue;
                    heights[i] = along; known[i] = true; lit++; rigid += along;
                }
            if (lit < 5) return null;
            // The limit scales with width: tolerance 0.3 and width 0.02 allow 0.006.
            if (strict && Bumpy(heights, known, slot.Stacked) > slot.Tolerance * slot.Width) return null;
            float mean = rigid / lit;
            // Every point is raised Lift plus 0.4% of the height past the surface so letters clear
            // it.
            float drive = Lift + 0.004f * slot.Height;
            // Known points take their own signed offset; unknown ones take the mean, keeping the
            // grid near the plane of the hits.
            for (int i = 0; i < 9; i++) grid[i] += slot.Normal * ((known[i] ? heights[i] : mean) + drive);
            return grid;
        }

        static bool Surface(Cloud cloud, Vector3 point, Vector3 normal, float reach, float radius, out float best)
        {
            // best is only meaningful when the method returns true.
            best = float.MinValue;
            float q = Vector3.Dot(point - cloud.C, cloud.A1);
            // Only slices whose A1 position can hold a qualifying point are scanned: the radius,
            // the reach projected onto A1, and one slice of margin.
            float span = radius + reach * Mathf.Abs(Vector3.Dot(normal, cloud.A1)) + cloud.Size;
            int lo = Mathf.Clamp((int)((q - span - cloud.Lo) / cloud.Size), 0, Bins - 1);
            int hi = Mathf.Clamp((int)((q + span - cloud.Lo) / cloud.Size), 0, Bins - 1);
            float r2 = radius * radius; bool any = false;
            for (int b = lo; b <= hi; b++)
            {
                var m = cloud.Members[b];
                for (int i = 0; i < m.Length; i++)
                {
                    var d = cloud.P[m[i]] - point;
                    float along = Vector3.Dot(d, normal);
                    if (along > reach || along < -reach) continue;
                    // |d|² − along² is the squared distance from the ray's line.
                    if (d.sqrMagnitude - along * along > r2) continue;
                    // Keeps the hit farthest along +normal, the outermost surface: hits at −0.01
                    // and 0.004 give 0.004.
                    if (along > best) { best = along; any = true; }
                }
            }
            return any;
        }

        static uint Next(ref uint s)
        {
            // Xorshift with shifts 13, 17, 5; a nonzero state never becomes zero.
            s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s;
        }

        /// <summary>
        /// A bar slot beside a slot: to one side when stacked, below it otherwise.
        /// </summary>
        internal static Slot Bar(Slot slot)
        {
            // Same width axis Fit uses; the bar goes on its negative side.
            var side = Vector3.Cross(slot.Normal, slot.Up);
            // The bar keeps orientation, reach, stacking and key; Tolerance is not copied, so it
            // takes the default.
            var bar = new Slot { Normal = slot.Normal, Up = slot.Up, Reach = slot.Reach, Stacked = slot.Stacked, K = slot.K };
            if (slot.Stacked)
            {
                // Stacked: an upright bar 1.10 heights tall and 0.16 widths wide, 0.78 widths to
                // the side.
                bar.Centre = slot.Centre - side * (slot.Width * 0.78f);
                bar.Height = slot.Height * 1.10f; bar.Width = slot.Width * 0.16f;
            }
            else
            {
                // Otherwise a flat bar 1.45 widths long and 0.14 heights tall, 0.66 heights below.
                bar.Centre = slot.Centre - slot.Up * (slot.Height * 0.66f);
                bar.Height = slot.Height * 0.14f; bar.Width = slot.Width * 1.45f;
            }
            return bar;
        }

        static void Ring(Cloud cloud, int tier, List<Slot> into)
        {
            // 48 angle sectors in the A1–A2 plane; angle and planar radius come from S0 and S1.
            const int sectors = 48;
            var sums = new List<float>[sectors];
            for (int i = 0; i < sectors; i++) sums[i] = new List<float>();
            var radii = new float[cloud.N];
            for (int i = 0; i < cloud.N; i++)
            {
                float ang = Mathf.Atan2(cloud.S1[i], cloud.S0[i]);
                radii[i] = Mathf.Sqrt(cloud.S0[i] * cloud.S0[i] + cloud.S1[i] * cloud.S1[i]);
                // Maps −π..π to 0..47; the double modulo folds the value 48 at angle π and any
                // negative result back into range.
                int sector = ((int)(((ang + Mathf.PI) / (2f * Mathf.PI)) * sectors) % sectors + sectors) % sectors;
                sums[sector].Add(radii[i]);
            }
            var profile = new float[sectors];
            float total = 0f; int counted = 0;
            for (int i = 0; i < sectors; i++)
            {
                // A sector's outline radius is its 99th-percentile radius; empty sectors take the
                // mean of filled ones, and nominal is the median over all 48.
                profile[i] = sums[i].Count > 0 ? Pct(sums[i], 99f) : 0f;
                if (profile[i] > 0) { total += profile[i]; counted++; }
            }
            if (counted == 0) return;
            Spans.Clear();
            for (int i = 0; i < sectors; i++) { if (profile[i] == 0) profile[i] = total / counted; Spans.Add(profile[i]); }
            float nominal = Pct(Spans, 50f); Spans.Clear();

            // Face the side towards which the hub (r < 25%) stands out further
            // than the rim (r > 80%).
            float perimAxis = float.MinValue, perimMin = float.MaxValue;
            float hubAxis = float.MinValue, hubMin = float.MaxValue;
            for (int i = 0; i < cloud.N; i++)
            {
                if (radii[i] < nominal * 0.25f)
                { hubAxis = Mathf.Max(hubAxis, cloud.S2[i]); hubMin = Mathf.Min(hubMin, cloud.S2[i]); }
                else if (radii[i] > nominal * 0.80f)
                { perimAxis = Mathf.Max(perimAxis, cloud.S2[i]); perimMin = Mathf.Min(perimMin, cloud.S2[i]); }
            }
            // With no points near the hub or none near the rim there is no face to choose and no
            // slots are made.
            if (perimAxis == float.MinValue || hubAxis == float.MinValue) return;
            // hubAxis − perimAxis is how far the hub rises past the rim on +A3, perimMin − hubMin
            // how far it drops below on −A3; the larger picks the face, +A3 on a tie.
            Vector3 face = (hubAxis - perimAxis >= perimMin - hubMin) ? cloud.A3 : -cloud.A3;
            // Outer letter height, 13% of the nominal radius; inner letters are Aspect times
            // smaller.
            float core = nominal * 0.13f;
            // Outer ring near the rim; higher tiers add an inner ring of six.
            for (int ring = 0; ring < 2; ring++)
            {
                float fraction = ring == 0 ? 0.80f : 0.24f;
                int countHere = ring == 0 ? RingCounts[tier] : (tier >= 3 ? 6 : 0);
                for (int i = 0; i < countHere; i++)
                {
                    // Letters start at −π/2, which is sector 12, and step backwards by a full turn
                    // over the count, so six letters are π/3 apart.
                    float angle = -Mathf.PI / 2f - (2f * Mathf.PI) * i / countHere;
                    int sector = ((int)(((angle + Mathf.PI) / (2f * Mathf.PI)) * sectors) % sectors + sectors) % sectors;
                    // Outer letters sit at 80% of their own sector's outline radius, following a
                    // non-round rim; inner ones at 24% of the nominal radius.
                    float radius = ring == 0 ? profile[sector] * fraction : nominal * fraction;
                    // The radial direction at that angle; it serves as Up, so letters point
                    // outward.
                    var tangent = cloud.A1 * Mathf.Cos(angle) + cloud.A2 * Mathf.Sin(angle);
                    float unit = ring == 0 ? core : core * Aspect;
                    // Reach is 60% of the nominal radius; inner letters near the hub accept a bump
                    // of 0.8 times their width, and their keys start at 100.
                    into.Add(new Slot
                    {
                        Centre = cloud.C + tangent * radius, Normal = face, Up = tangent, Height = unit, Width = unit * Aspect,
                        Reach = nominal * 0.6f, Stacked = false, K = i + 100 * ring,
                        Tolerance = ring == 0 ? 0.3f : 0.8f,
                    });
                }
            }
        }

        static void Row(Cloud cloud, int countMax, float height, bool stacked, int faces, float reach, int group, List<Slot> into)
        {
            // Needs at least two backbone points and a positive height.
            if (Path.Count < 2 || height <= 0f) return;
            var cum = new float[Path.Count];
            // Arc length from the first Path point up to each point.
            for (int i = 1; i < Path.Count; i++) cum[i] = cum[i - 1] + Vector3.Distance(Path[i - 1], Path[i]);
            float length = cum[Path.Count - 1];
            // Stacked letters sit 1.16 heights apart, side-by-side ones 1.34 widths apart;
            // positions are the lesser of countMax and what fits, e.g. length 0.1 and height 0.02
            // unstacked give a pitch of about 0.0166 and 6 positions.
            float pitch = stacked ? height * 1.16f : height * Aspect * 1.34f;
            int fits = Mathf.FloorToInt(length / pitch);
            int n = Mathf.Min(countMax, fits);
            if (n <= 0 || length <= 0f) return;
            // The first letter is centred half a pitch in, so letters fill equal cells along the
            // run.
            float start = 0.5f * pitch;

            for (int i = 0; i < n; i++)
            {
                float d = start + i * pitch;
                var point = At(cum, length, d);
                // Forward along the line, smoothed over the pitch.
                var tangent = At(cum, length, d + 0.5f * pitch) - At(cum, length, d - 0.5f * pitch);
                // Falls back to A1 when the difference vanishes; near the ends At clamps, so the
                // difference spans less than a pitch.
                tangent = tangent.sqrMagnitude > 1e-12f ? tangent.normalized : cloud.A1;

                // Four faces (±A3, ±A2) for BowFaces, two otherwise, all sharing the backbone
                // point as centre and relying on the search along each normal to reach the
                // surface.
                int taken = faces == BowFaces ? 4 : 2;
                for (int j = 0; j < taken; j++)
                {
                    Vector3 normal;
                    switch (faces)
                    {
                        case ShaftFaces: normal = j == 0 ? cloud.A2 : -cloud.A2; break;
                        case BowFaces:
                        {
                            normal = j == 0 ? cloud.A3 : j == 1 ? -cloud.A3 : j == 2 ? cloud.A2 : -cloud.A2;
                            break;
                        }
                        case LateralFaces:
                        {
                            // Normals perpendicular to both the run and A3, one on each side.
                            var along = Vector3.Cross(tangent, cloud.A3).normalized;
                            normal = j == 0 ? along : -along;
                            break;
                        }
                        default: normal = j == 0 ? cloud.A3 : -cloud.A3; break;
                    }
                    // The run's direction, folded into the face plane.
                    var pitchDir = tangent - normal * Vector3.Dot(tangent, normal);
                    pitchDir = pitchDir.sqrMagnitude > 1e-12f ? pitchDir.normalized : cloud.A1;
                    // Stacked letters take Up along the run; others take pitchDir × normal, across
                    // the run within the face.
                    var up = stacked ? pitchDir : Vector3.Cross(pitchDir, normal);
                    into.Add(new Slot
                    {
                        Centre = point,
                        Normal = normal, Up = up.normalized,
                        Height = height, Width = height * Aspect,
                        Reach = reach, Stacked = stacked, K = i + group,
                    });
                }
            }
        }

        static Vector3 At(float[] cum, float length, float d)
        {
            // Clamps d to the backbone; a linear search finds its segment, the Max guards
            // zero-length segments, and cum must come from the current Path.
            d = Mathf.Clamp(d, 0f, length);
            int i = 0;
            while (i < cum.Length - 2 && cum[i + 1] <= d) i++;
            float span = Mathf.Max(cum[i + 1] - cum[i], 1e-9f);
            return Vector3.Lerp(Path[i], Path[i + 1], (d - cum[i]) / span);
        }
    }
}
