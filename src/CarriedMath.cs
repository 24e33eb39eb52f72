/*
 * Chooses which carried items take the two hip places and the two back places, then computes each
 * placed item's rotation and position from a body's measurements. Assign sorts picks by priority
 * and fills a hip list and a back list. Seat then turns each list into slot numbers and keeps
 * items on their earlier sides. Layout calls Turn to build each item's axes, stacks the back items
 * outward from the body, lets the outer one Settle onto the inner, and hangs hip items beside the
 * hips, nudging them forward off back items. Pack and Unpack write and read slot records as
 * comma-separated integers in semicolon-separated runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CysaRa.Content
{
    internal static class CarriedMath
    {
        /// <summary>
        /// Slot numbers derive from HeldRight (-1): RightHip is 4, LeftHip 5 and BackOne 6, while
        /// BackTwo is set directly to 7. IsSlot's range of 4 to 7 therefore covers the four carry
        /// places and excludes the held values -1 and -2.
        /// </summary>
        internal const int RightHip = HeldRight + 5;
        internal const int LeftHip = HeldRight + 6;
        internal const int BackOne = HeldRight + 7;
        internal const int BackTwo = 7;
        /// <summary>The back slot lying on the back itself, and the one stacked outside it (see Layout).</summary>
        internal const int Inner = BackOne;
        internal const int Outer = BackTwo;
        internal const int Most = RightHip;
        /// <summary>
        /// HipLongest caps a hip item's length in HipFits. HipLean works out to 10 degrees, the
        /// same forward tilt Turn gives hip items.
        /// </summary>
        internal const float HipLongest = 1.25f;
        internal const float BackLean = 30f;
        internal const float HipLean = BackLean / 3f;
        /// <summary>
        /// HipTop raises a hip item's top above HipY and HipAhead moves it forward. Layer is the
        /// gap kept between stacked back items. Nudge times Nudges bounds how far a clashing hip
        /// item moves forward, at most 0.25.
        /// </summary>
        internal const float HipTop = 0.16f;
        internal const float HipAhead = 0.04f;
        internal const float Layer = 0.012f;
        internal const float ArmourGap = 0.015f;
        internal const float CapeGap = 0.02f;
        internal const float BackInset = 0.05f;
        internal const float ShieldDrop = 0.06f;
        internal const float Nudge = 0.025f;
        internal const int Nudges = 10;
        /// <summary>
        /// Floor is the lowest point a hip item may reach in HipFits. Cell is both the column size
        /// in Settle and the sample spacing in Cloud.
        /// </summary>
        internal const float Floor = 0.1f;
        internal const float Cell = 0.02f;
        internal const string Hidden = "-";
        internal const int HeldRight = -1;
        internal const int HeldLeft = -2;

        internal static bool IsSlot(int slot)
        {
            return slot >= RightHip && slot <= BackTwo;
        }

        /// <summary>
        /// The item hangs tilted HipLean from vertical, so the vertical room from HipY + HipTop
        /// down to Floor is divided by cos 10° to get the longest length that clears Floor. For a
        /// HipY of 0.9 that is 0.96 / 0.985, about 0.975, which is under the 1.25 cap. Zero or
        /// negative lengths never fit.
        /// </summary>
        internal static bool HipFits(CarriedBody body, float length)
        {
            float room = (body.HipY + HipTop - Floor) / (float)Math.Cos(HipLean / 180.0 * Math.PI);
            return length > 0 && length <= Math.Min(HipLongest, room);
        }

        internal static bool IsBack(int slot)
        {
            return slot == BackOne || slot == BackTwo;
        }

        internal static bool IsHip(int slot)
        {
            return slot == RightHip || slot == LeftHip;
        }

        internal static string SlotWord(int slot)
        {
            switch (slot)
            {
                case RightHip: return "right hip";
                case LeftHip: return "left hip";
                case BackOne: return "back one";
                case BackTwo: return "back two";
                default: return "none";
            }
        }

        /// <summary>
        /// Orders picks for Assign: held picks first, then non-tools before tools, then higher
        /// Recent, then higher Best, and last lower Order, so picks that tie on everything else
        /// keep a fixed order.
        /// </summary>
        internal static int Compare(CarriedPick a, CarriedPick b)
        {
            if (a.Held != b.Held) return a.Held ? -1 : 1;
            if (a.Tool != b.Tool) return a.Tool ? 1 : -1;
            if (a.Recent != b.Recent) return b.Recent.CompareTo(a.Recent);
            if (a.Best != b.Best) return b.Best.CompareTo(a.Best);
            return a.Order.CompareTo(b.Order);
        }

        /// <summary>
        /// Every pick's Slot is cleared to 0 first, so a pick that no list chooses ends with no
        /// slot. Sorting a copy leaves the caller's list in its own order.
        /// </summary>
        internal static void Assign(List<CarriedPick> picks)
        {
            List<CarriedPick> order = new List<CarriedPick>(picks.Count);
            foreach (CarriedPick pick in picks)
            {
                pick.Slot = 0;
                order.Add(pick);
            }
            order.Sort(Compare);

            List<CarriedPick> seat = new List<CarriedPick>(2);
            List<CarriedPick> high = new List<CarriedPick>(2);
            List<CarriedPick> keep = new List<CarriedPick>();
            foreach (CarriedPick pick in order)
            {
                // A hip-capable pick takes a hip place while one is free, even if it could also go
                // on the back. Once both hip places are full, a pick that fits both goes straight
                // to the back only if held or recently used. Otherwise it waits in keep, behind
                // every back-only pick. A back-only pick that finds both back places full gets
                // nothing.
                if (pick.Hip && seat.Count < 2) seat.Add(pick);
                else if (pick.Back && high.Count < 2 && (!pick.Hip || pick.Held || pick.Recent > 0))
                    high.Add(pick);
                else if (pick.Back && pick.Hip) keep.Add(pick);
            }
            // Waiting picks fill any back places left over, in priority order.
            foreach (CarriedPick pick in keep)
                if (high.Count < 2) high.Add(pick);

            Seat(seat, RightHip, LeftHip, false);
            Seat(high, BackOne, BackTwo, true);
        }

        /// <summary>
        /// A single pick goes to second only if it was there before, except that a shield on the
        /// back always takes first. For two picks, if a had no earlier slot and b was in first,
        /// keep is true, so a goes to second and b stays in first. Lists of any other size leave
        /// slots at 0.
        /// </summary>
        private static void Seat(List<CarriedPick> list, int first, int second, bool back)
        {
            if (list.Count == 1)
            {
                list[0].Slot = list[0].Before == second && (!back || !list[0].Shield) ? second : first;
                return;
            }
            if (list.Count != 2) return;
            CarriedPick a = list[0];
            CarriedPick b = list[1];
            // With exactly one shield on the back, the shield gets the first place. Otherwise
            // each item keeps the side it had before where possible, so items do not swap between
            // updates.
            bool keep = back && a.Shield != b.Shield
                ? b.Shield
                : a.Before == second || (a.Before != first && b.Before == first);
            a.Slot = keep ? second : first;
            b.Slot = keep ? first : second;
        }

        /// <summary>
        /// Items outside the carry slots, or whose hull is at most 1e-4 in every axis, stay
        /// unplaced. If several placed items share a back slot, the last one found is the one
        /// stacked. The local names shield and hanger follow the slot, not the item's kind.
        /// </summary>
        internal static void Layout(CarriedBody body, List<CarriedItem> items)
        {
            CarriedItem shield = null;
            CarriedItem hanger = null;
            foreach (CarriedItem item in items)
            {
                item.Placed = false;
                if (!IsSlot(item.Slot) || !Turn(item)) continue;
                item.Placed = true;
                if (item.Slot == BackOne) shield = item; else if (item.Slot == BackTwo) hanger = item;
            }

            // under is the back surface. The inner item's center sits half its thickness beyond it
            // toward -Z. The outer item starts beyond the inner item's full thickness plus Layer,
            // and Settle may then pull it in where the shapes leave room.
            float under = body.BackZ - body.Gap;
            if (shield != null) Put(shield, new CarriedVec(0, Height(body, shield), under - shield.Thick / 2));
            if (hanger != null)
            {
                float outer = shield != null ? under - shield.Thick - Layer : under;
                Put(hanger, new CarriedVec(0, Height(body, hanger), outer - hanger.Thick / 2));
                if (shield != null) Settle(shield, hanger, under);
            }

            foreach (CarriedItem item in items)
            {
                if (!item.Placed || !IsHip(item.Slot)) continue;
                float side = item.Slot == RightHip ? 1 : -1;
                // Putting the item at the origin first makes its box center zero, so drop is the
                // shift that brings the box's High along world up to HipY + HipTop.
                Put(item, new CarriedVec(0, 0, 0));
                float drop = body.HipY + HipTop - item.Box.High(new CarriedVec(0, 1, 0));
                // Across, the item sits half its thickness beyond HipX + Gap on its own side.
                // Forward, it sits at HipZ + HipAhead. Subtracting the current center turns these
                // targets into offsets.
                float side2 = side * (body.HipX + body.Gap + item.Thick / 2) - item.Box.Center.X;
                Put(item, item.Box.Center + new CarriedVec(side2, drop, body.HipZ + HipAhead - item.Box.Center.Z));
                // While the item overlaps any placed back item it moves forward by Nudge, up to
                // ten times. If it still clashes after that, it stays where it ended.
                for (int i = 0; i < Nudges && Clashes(item, items); i++)
                    Put(item, item.Box.Center + new CarriedVec(0, 0, Nudge));
            }
        }

        /// <summary>
        /// Inner's points are binned into Cell-sized X-Y columns, keeping the lowest Z of each
        /// column, which is inner's face toward outer. For each outer point, the allowed move is
        /// that lowest Z minus Layer minus the point's Z, checked over the 3 by 3 neighbouring
        /// columns so points near a column edge still meet inner. The smallest allowed move wins.
        /// </summary>
        private static void Settle(CarriedItem inner, CarriedItem outer, float surface)
        {
            // When both items have only hulls, the stacking from Layout is left as it is.
            if (inner.Points == null && outer.Points == null) return;
            Dictionary<long, float> top = new Dictionary<long, float>();
            foreach (CarriedVec local in Cloud(inner))
            {
                CarriedVec point = World(inner, local);
                long key = Key(Bin(point.X), Bin(point.Y));
                float low;
                if (!top.TryGetValue(key, out low) || point.Z < low) top[key] = point.Z;
            }
            float drop = float.MaxValue;
            float back = float.MinValue;
            foreach (CarriedVec local in Cloud(outer))
            {
                CarriedVec point = World(outer, local);
                back = Math.Max(back, point.Z);
                int cx = Bin(point.X);
                int cy = Bin(point.Y);
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        float high;
                        if (top.TryGetValue(Key(cx + a, cy + b), out high))
                            drop = Math.Min(drop, high - Layer - point.Z);
                    }
            }
            // back stays at its start only when outer yields no points, which happens only with an
            // empty Points list.
            if (back == float.MinValue) return;
            // The move is also capped so outer's point nearest the body does not pass surface. If
            // no column lines up with inner, drop is still MaxValue and this cap alone sets the
            // move. Moves of 0.001 or less, including negative ones, are skipped.
            drop = Math.Min(drop, surface - back);
            if (drop > 0.001f) Put(outer, outer.Box.Center + new CarriedVec(0, 0, drop));
        }

        /// <summary>
        /// Floors rather than truncates, so negative values land in their own cells: -0.01 gives -1
        /// and 0.05 gives 2.
        /// </summary>
        internal static int Bin(float v)
        {
            return (int)Math.Floor((double)(v / Cell));
        }

        /// <summary>
        /// x fills the high 32 bits and y the low 32, so each cell pair gets a distinct key. The
        /// uint cast keeps a negative y from spreading sign bits into x's half.
        /// </summary>
        internal static long Key(int x, int y)
        {
            return ((long)x << 32) ^ (uint)y;
        }

        private static CarriedVec World(CarriedItem item, CarriedVec local)
        {
            return item.Position + Image(item, local);
        }

        /// <summary>
        /// Without explicit Points, the hull from Min to Max is sampled on a grid with about Cell
        /// spacing per axis, end points included. A 0.3-wide side gets 15 steps and 16 samples.
        /// </summary>
        private static IEnumerable<CarriedVec> Cloud(CarriedItem item)
        {
            if (item.Points != null)
            {
                foreach (CarriedVec point in item.Points) yield return point;
                yield break;
            }
            CarriedVec size = item.Max - item.Min;
            int nx = Steps(size.X);
            int ny = Steps(size.Y);
            int nz = Steps(size.Z);
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= ny; j++)
                    for (int k = 0; k <= nz; k++)
                    {
                        // The hull stands for the real mesh, so only its surface is laid.
                        if (i != 0 && i != nx && j != 0 && j != ny && k != 0 && k != nz) continue;
                        yield return new CarriedVec(item.Min.X + size.X * i / nx,
                            item.Min.Y + size.Y * j / ny, item.Min.Z + size.Z * k / nz);
                    }
        }

        /// <summary>
        /// At least one step keeps Cloud's divisions nonzero for a flat hull, and at most 48 bounds
        /// the sample count: a length of 1.2 would need 60 and is cut to 48.
        /// </summary>
        private static int Steps(float length)
        {
            return Math.Max(1, Math.Min(48, (int)Math.Ceiling((double)(length / Cell))));
        }

        /// <summary>
        /// Items that lie flat sit ShieldDrop lower than the others.
        /// </summary>
        private static float Height(CarriedBody body, CarriedItem item)
        {
            return item.Lie != CarriedLie.Flat ? body.BackY : body.BackY - ShieldDrop;
        }

        /// <summary>
        /// Only placed back items count, so hip items never push each other.
        /// </summary>
        private static bool Clashes(CarriedItem item, List<CarriedItem> items)
        {
            foreach (CarriedItem other in items)
                if (other != item && other.Placed && IsBack(other.Slot) && Overlap(item.Box, other.Box)) return true;
            return false;
        }

        /// <summary>
        /// pivot is the hull center in local space. Subtracting its rotated image sets Position so
        /// that the hull center lands exactly on center, which Box.Center then records.
        /// </summary>
        private static void Put(CarriedItem item, CarriedVec center)
        {
            CarriedVec pivot = (item.Min + item.Max) * 0.5f;
            item.Position = center - (item.AxisX * pivot.X + item.AxisY * pivot.Y + item.AxisZ * pivot.Z);
            item.Box.Center = center;
        }

        /// <summary>
        /// π/6 is the 30 degree BackLean. BackOne's up direction leans toward +X and BackTwo's
        /// toward -X, so the two back items cross.
        /// </summary>
        private static CarriedVec Up(int slot)
        {
            const float radians = (float)Math.PI / 6f;
            return slot == BackOne ? new CarriedVec((float)Math.Sin(radians), (float)Math.Cos(radians), 0) :
                new CarriedVec(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0);
        }

        /// <summary>
        /// The hull's thinnest axis becomes slim, the longest remaining one wide and the last one
        /// deep. For example, extents 0.1, 1.0 and 0.3 give slim 0, wide 1 and deep 2.
        /// </summary>
        private static bool Turn(CarriedItem item)
        {
            CarriedVec size = item.Max - item.Min;
            if (size.X <= 1e-4f && size.Y <= 1e-4f && size.Z <= 1e-4f) return false;
            CarriedVec center = (item.Min + item.Max) * 0.5f;

            int slim = 0;
            for (int i = 1; i < 3; i++) if (size[i] < size[slim]) slim = i;
            int wide = slim == 0 ? 1 : 0;
            for (int i = 0; i < 3; i++) if (i != slim && size[i] > size[wide]) wide = i;
            int deep = 3 - slim - wide;
            // The resting end by the model's own lean, not by which end is positive.
            float rest = item.Lie == CarriedLie.TipUp && Math.Abs(item.Tip[wide]) > 1e-4f ? item.Tip[wide] : center[wide];
            CarriedVec along = CarriedVec.Axis(wide, rest < -1e-4f ? -1 : 1);
            CarriedVec face = CarriedVec.Axis(slim, item.Lie == CarriedLie.Flat && center[slim] < -1e-4f ? -1 : 1);
            CarriedVec rise;
            CarriedVec tip;
            CarriedVec outward;
            // Frame maps wide onto rise and slim onto tip. On the back, the thin side therefore
            // faces -Z, the way the stack grows. The length follows the slot's lean, reversed for
            // TipDown and vertical for Flat. outward lies in the X-Y plane, perpendicular to the
            // lean.
            if (IsBack(item.Slot))
            {
                tip = new CarriedVec(0, 0, -1);
                CarriedVec lean = Up(item.Slot);
                if (item.Lie == CarriedLie.TipDown) rise = -lean;
                else if (item.Lie == CarriedLie.Flat) rise = new CarriedVec(0, 1, 0);
                else rise = lean;
                outward = item.Slot == BackOne ? new CarriedVec(lean.Y, -lean.X, 0) : new CarriedVec(-lean.Y, lean.X, 0);
            }
            else
            {
                float side = item.Slot == RightHip ? 1 : -1;
                // 0.17453294 radians is 10 degrees. A hip item's length tilts forward by that
                // much, and its thin side faces outward along X on its own side.
                const float lean = 0.17453294f;
                tip = new CarriedVec(side, 0, 0);
                if (item.Lie == CarriedLie.TipDown)
                    rise = new CarriedVec(0, -(float)Math.Cos(lean), -(float)Math.Sin(lean));
                else if (item.Lie == CarriedLie.Flat) rise = new CarriedVec(0, 1, 0);
                else rise = new CarriedVec(0, (float)Math.Cos(lean), (float)Math.Sin(lean));
                outward = new CarriedVec(0, 0, -1);
            }

            Frame(item, along, face, rise, tip);
            // For items that do not lie flat and whose hull center is off-center along deep, the
            // frame is rebuilt with face reversed when that side would point against outward. This
            // turns the model's bulk toward outward.
            if (item.Lie != CarriedLie.Flat && Math.Abs(center[deep]) > 1e-4f
                && CarriedVec.Dot(Image(item, CarriedVec.Axis(deep, center[deep] < 0 ? -1 : 1)), outward) < 0)
                Frame(item, along, -face, rise, tip);
            // Thick, the slim extent, is what Layout uses for stacking and hip offsets. The box
            // shares the item's axes, with half extents in local terms.
            item.Thick = size[slim];
            item.Box.AxisX = item.AxisX;
            item.Box.AxisY = item.AxisY;
            item.Box.AxisZ = item.AxisZ;
            item.Box.Half = size * 0.5f;
            return true;
        }

        /// <summary>
        /// Orthogonalizes along and face into a local frame (x, y, u) and the third and fourth
        /// arguments into a world frame (z, v, w). It then sets the axes to the rotation that takes
        /// u to w, y to v and x to z. Callers pass rise third and their tip vector fourth.
        /// </summary>
        private static void Frame(CarriedItem item, CarriedVec along, CarriedVec face, CarriedVec tip, CarriedVec outward)
        {
            CarriedVec u = along.Unit;
            CarriedVec y = (face - u * CarriedVec.Dot(face, u)).Unit;
            CarriedVec x = CarriedVec.Cross(y, u);
            CarriedVec w = tip.Unit;
            CarriedVec v = (outward - w * CarriedVec.Dot(outward, w)).Unit;
            CarriedVec z = CarriedVec.Cross(v, w);
            item.AxisX = z * x.X + v * y.X + w * u.X;
            item.AxisY = z * x.Y + v * y.Y + w * u.Y;
            item.AxisZ = z * x.Z + v * y.Z + w * u.Z;
        }

        /// <summary>
        /// Rotation only; World adds Position.
        /// </summary>
        private static CarriedVec Image(CarriedItem item, CarriedVec local)
        {
            return item.AxisX * local.X + item.AxisY * local.Y + item.AxisZ * local.Z;
        }

        // Separating Axis Theorem over the fifteen axes two oriented boxes can be cut by.
        internal static bool Overlap(CarriedBox a, CarriedBox b)
        {
            // Near-parallel edge pairs give a cross product under 1e-4 long and are skipped, so
            // fewer axes may be tested. Boxes count as apart when the centers' gap along an axis
            // is at least the sum of both Reach values less 0.002, so a contact shallower than
            // 0.002 is not a clash.
            CarriedVec shift = b.Center - a.Center;
            List<CarriedVec> axes = new List<CarriedVec>(15);
            for (int i = 0; i < 3; i++)
            {
                axes.Add(a.Along(i));
                axes.Add(b.Along(i));
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    CarriedVec cross = CarriedVec.Cross(a.Along(i), b.Along(j));
                    if (cross.Length > 1e-4f) axes.Add(cross.Unit);
                }

            foreach (CarriedVec axis in axes)
                if (Math.Abs(CarriedVec.Dot(shift, axis)) >= a.Reach(axis) + b.Reach(axis) - 0.002f) return false;
            return true;
        }

        /// <summary>
        /// Invariant culture keeps the fields plain integers that Unpack reads back in the same
        /// order: slot, hash, variant, quality.
        /// </summary>
        internal static string Pack(int slot, int hash, int variant, int quality)
        {
            return slot.ToString(CultureInfo.InvariantCulture) + "," + hash.ToString(CultureInfo.InvariantCulture) + "," + variant.ToString(CultureInfo.InvariantCulture) + "," + quality.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns at most four records in text order, each with a distinct carry slot. A run is
        /// skipped unless it has exactly four integer fields and a nonzero second field.
        /// </summary>
        internal static List<int[]> Unpack(string text)
        {
            List<int[]> found = new List<int[]>(4);
            if (string.IsNullOrEmpty(text) || text == Hidden) return found;
            HashSet<int> seen = new HashSet<int>();
            string[] runs = text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string run in runs)
            {
                string[] parts = run.Split(new char[] { ',' });
                if (parts.Length != 4) continue;
                int[] one = new int[4];
                bool clean = true;
                for (int i = 0; i < 4 && clean; i++) clean = int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out one[i]);
                if (!clean || one[1] == 0) continue;
                // Slot values 1 to 3 go to BackOne if it is not yet taken, and otherwise to
                // BackTwo. "2,5,0,1;3,9,0,0" therefore yields slots 6 and 7, and a third such run
                // maps to BackTwo and is dropped.
                if (one[0] >= 1 && one[0] <= 3) one[0] = seen.Contains(BackOne) ? BackTwo : BackOne;
                // Values outside 4 to 7 and repeated slots are dropped, so the first run for a
                // slot wins.
                if (IsSlot(one[0]) && seen.Add(one[0]))
                {
                    found.Add(one);
                    if (found.Count >= 4) break;
                }
            }
            return found;
        }
    }
}
