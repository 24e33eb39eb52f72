using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    // The equipment grid: which slot each cell is, where it sits, and which of the cells a given
    // setting wants at all.
    internal static class SlotMath
    {
        /// <summary>
        /// Kind codes double as the first argument of Find, Unlock and Wanted, so each must stay
        /// distinct.
        /// </summary>
        internal const int Helmet = 0, Chest = 1, Legs = 2, Cape = 3, Utility = 4, Trinket = 5,
                           Food = 6, Ammo = 7, Quick = 8, Misc = 9, Backpack = 10;

        // The width of a row of cells.
        internal const int Width = 8;

        // The most cells a setting ever asks for.
        internal const int MostQuick = 6, MostFood = 3, MostMisc = 2, MostAmmo = 2, MostUtility = 2;

        // Where a cell sits on a bar wider than eight: the third food cell moves up to the end of the
        // first row, and every other cell keeps its place.
        internal static int WideX(Spot spot, int width)
        {
            // Only the third food cell moves, and only when the bar is wider than eight; at width
            // 8 or less it keeps row 1, column 0.
            if (spot.Kind == Food && spot.Index == 2 && width > Width)
            {
                // Width is 8, so the moved cell takes column 8, the ninth place on row 0.
                return Width;
            }
            return spot.X;
        }
        /// <summary>
        /// Must move the same cell under the same test as WideX, or its column and row would
        /// disagree.
        /// </summary>
        internal static int WideRow(Spot spot, int width)
        {
            if (spot.Kind == Food && spot.Index == 2 && width > Width)
            {
                return 0;
            }
            return spot.Row;
        }

        /// <summary>
        /// Kind is one of the kind codes above, Index counts cells of that kind from 0, and X and
        /// Row are its place on an eight-wide grid.
        /// </summary>
        internal readonly struct Spot
        {
            public readonly int Kind, Index, X, Row;
            public Spot(int kind, int index, int x, int row)
            {
                Kind = kind;
                Index = index;
                X = x;
                Row = row;
            }
        }

        // The cells in the order they sit, eight to a row.
        internal static readonly Spot[] Spots = new Spot[]
        {
            new Spot(Helmet, 0, 0, 0), new Spot(Chest, 0, 1, 0), new Spot(Legs, 0, 2, 0),
            new Spot(Cape, 0, 3, 0), new Spot(Utility, 0, 4, 0), new Spot(Food, 0, 5, 0),
            new Spot(Food, 1, 6, 0), new Spot(Ammo, 0, 7, 0),
            new Spot(Food, 2, 0, 1), new Spot(Trinket, 0, 1, 1), new Spot(Ammo, 1, 2, 1),
            new Spot(Quick, 0, 3, 1), new Spot(Quick, 1, 4, 1), new Spot(Quick, 2, 5, 1),
            new Spot(Utility, 1, 6, 1), new Spot(Quick, 3, 7, 1),
            new Spot(Quick, 4, 0, 2), new Spot(Quick, 5, 1, 2),
            new Spot(Misc, 0, 2, 2), new Spot(Misc, 1, 3, 2), new Spot(Backpack, 0, 4, 2),
        };

        // What each boss cell is unlocked by, and the boss's name for its tooltip.
        internal static readonly string[] BossKeys =
        {
            "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
        };
        /// <summary>
        /// Kept index for index with BossKeys; entry 0 is the level that needs no boss.
        /// </summary>
        internal static readonly string[] BossNames =
        {
            "", "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
            "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen",
        };

        // The cell of a kind and index, -1 where there is none.
        internal static int Find(int kind, int index)
        {
            // A linear scan is fine for 21 cells; the first match wins, so a kind and index pair
            // must appear only once in Spots.
            for (int i = 0; i < Spots.Length; i++)
            {
                if (Spots[i].Kind == kind && Spots[i].Index == index)
                {
                    return i;
                }
            }
            return -1;
        }

        // The unlock level a cell of a kind and index needs.
        internal static int Unlock(int kind, int index)
        {
            switch (kind)
            {
                // The level returned indexes BossKeys and BossNames, so it must stay between 0 and
                // BossKeys.Length - 1.
                case Food: return index >= 2 ? 1 : 0;
                case Ammo: return index >= 1 ? 1 : 0;
                case Trinket: return 2;
                // Quick cell n needs level n + 1, clamped to the last boss; Quick 5 asks for 6,
                // which is exactly the last entry.
                case Quick: return Math.Max(0, Math.Min(BossKeys.Length - 1, index + 1));
                case Utility: return index >= 1 ? 3 : 0;
                // The first misc cell needs level 2 and the second level 4, so misc never comes
                // free.
                case Misc: return index >= 1 ? 4 : 2;
                default: return 0;
            }
        }

        // Whether a cell is wanted at all under the given settings.
        internal static bool Wanted(int kind, int index, int food, int ammo, bool trinket,
                                    int utility, int quick, int misc)
        {
            switch (kind)
            {
                // A setting above the most is clamped down, and a negative one is clamped to zero,
                // which asks for no cell.
                case Food: return index < Clamp(food, 0, MostFood);
                case Ammo: return index < Clamp(ammo, 0, MostAmmo);
                case Trinket: return trinket;
                // Utility is clamped to at least one, so the first utility cell is always wanted
                // even when the setting is 0.
                case Utility: return index < Clamp(utility, 1, MostUtility);
                case Quick: return index < Clamp(quick, 0, MostQuick);
                case Misc: return index < Clamp(misc, 0, MostMisc);
                // Backpack is never wanted, so it never adds a row in RowsFor.
                case Backpack: return false;
                // Helmet, chest, legs and cape are always wanted.
                default: return true;
            }
        }

        // How many rows the wanted cells reach.
        internal static int RowsFor(int width, int food, int ammo, bool trinket, int utility,
                                    int quick, int misc)
        {
            // Starts at one, so a setting that wants nothing still reaches one row.
            int rows = 1;
            foreach (Spot spot in Spots)
            {
                if (Wanted(spot.Kind, spot.Index, food, ammo, trinket, utility, quick, misc))
                {
                    // Uses WideRow, so on a wide bar the third food cell counts as row 0 and may
                    // save a row. With default settings the row-2 quick cells make this 3.
                    rows = Math.Max(rows, WideRow(spot, width) + 1);
                }
            }
            return rows;
        }

        private static int Clamp(int value, int low, int high)
        {
            if (value < low)
            {
                return low;
            }
            return value > high ? high : value;
        }

        internal struct Box
        {
            public float X, Y, W, H;
            public float XMax { get { return X + W; } }
            public float YMax { get { return Y + H; } }
            public Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
            public bool Overlaps(Box other)
            {
                // Strict comparisons, so boxes that only share an edge do not overlap.
                return X < other.XMax && XMax > other.X && Y < other.YMax && YMax > other.Y;
            }
            // The area the two share; 0 where they only touch or miss.
            public float Shared(Box other)
            {
                float w = Math.Min(XMax, other.XMax) - Math.Max(X, other.X);
                float h = Math.Min(YMax, other.YMax) - Math.Max(Y, other.Y);
                return w > 0f && h > 0f ? w * h : 0f;
            }
        }
        internal struct Pick
        {
            public int Columns;
            public float Left, Top, Scale;
            public bool Clear;
            public int Corner;
        }

        // Lays a panel out beside the player: each scale from full down to the least asked, each column
        // count and five candidate corners, taking the first that lies inside the room and overlaps
        // nothing busy. Failing that, the least-overlapping spot inside the room at the least scale, and
        // failing that too, the first corner, lifted so the panel starts inside the room.
        internal static Pick Fit(Box room, Box player, float beside, float right, float below,
                                 IList<Box> busy, int[] columns, Func<int, Box> size,
                                 float scale, float least, float gap)
        {
            // The fallback returned when no clear spot exists at any scale and nothing fits inside
            // the room at the least scale.
            Pick pick = new Pick();
            float clearest = float.MaxValue;
            bool clearFound = false;

            // The least scale is held between 0.05 and 1, so a bad setting can neither shrink a
            // panel to nothing nor grow it.
            float floor = Math.Max(0.05f, Math.Min(1f, least));
            List<float> tries = new List<float> { 1f };
            // The 0.001 margin keeps float drift from adding a tenth that all but equals the
            // floor. With least 0.55 the tries are 1, 0.9 ... 0.6, then 0.55.
            for (float s = 0.9f; s > floor + 0.001f; s -= 0.1f)
            {
                tries.Add(s);
            }
            // When least is 1 only full scale is tried.
            if (floor < 1f)
            {
                tries.Add(floor);               // the least scale asked, exactly, if it is not in the tenths
            }

            foreach (float asked in tries)
            {
                // The scale passed in is the panel's base scale, and each try is a fraction of it.
                float trying = scale * asked;
                foreach (int count in columns)
                {
                    Box first = size(count);
                    float w = first.W * trying;
                    float h = first.H * trying;
                    // A column count with a zero or negative size is skipped rather than placed.
                    if (w <= 0f || h <= 0f)
                    {
                        continue;
                    }

                    // The candidate corners beside the player, tried in this order.
                    float[] lefts = { beside + gap, beside + gap, right + gap, player.X - gap - w, player.X };
                    float[] tops = { player.YMax, room.Y + gap + h, player.YMax, player.YMax, below - gap };
                    for (int i = 0; i < lefts.Length; i++)
                    {
                        // Tops are top edges and Y grows upward, so the box runs from top - h to
                        // top.
                        Box want = new Box(lefts[i], tops[i] - h, w, h);
                        bool inside = Inside(room, want, gap);
                        float overlap = Shared(busy, want);
                        if (inside && overlap <= 0f)
                        {
                            return new Pick { Columns = count, Left = lefts[i], Top = tops[i], Scale = trying, Clear = true, Corner = i };
                        }
                        // At the least scale, remember the spot inside the room that overlaps the least.
                        if (asked == tries[tries.Count - 1] && inside && overlap < clearest)
                        {
                            clearest = overlap;
                            clearFound = true;
                            pick = new Pick { Columns = count, Left = lefts[i], Top = tops[i], Scale = trying, Clear = false, Corner = i };
                        }
                    }
                }
            }

            if (!clearFound)
            {
                // With no column counts given, four columns is assumed.
                Box first = size(columns != null && columns.Length > 0 ? columns[0] : 4);
                float s = scale * tries[tries.Count - 1];
                pick = new Pick { Columns = columns != null && columns.Length > 0 ? columns[0] : 4,
                                  Left = beside + gap, Top = player.YMax, Scale = s, Clear = false, Corner = 0 };

                // Lifted if it would start past the edge of the room.
                if (first.H * s > 0f && pick.Top - first.H * s < room.Y + gap)
                {
                    pick.Top = Math.Min(room.YMax - gap, room.Y + gap + first.H * s);
                }
            }

            return pick;
        }

        // Where a free panel is dropped: the candidate spot nearest to where it was dropped that lies
        // inside the room and clear of everything busy, at the largest scale that has one; where none
        // fits at any scale, where it was dropped, at the least scale.
        internal static Pick Free(Box room, float wantLeft, float wantTop, float w, float h,
                                  IList<Box> busy, float least, float gap)
        {
            // The same scale ladder as Fit, so both kinds of panel shrink by the same steps.
            float floor = Math.Max(0.05f, Math.Min(1f, least));
            List<float> tries = new List<float> { 1f };
            for (float s = 0.9f; s > floor + 0.001f; s -= 0.1f)
            {
                tries.Add(s);
            }
            if (floor < 1f)
            {
                tries.Add(floor);
            }

            List<float> xs = new List<float>();
            List<float> ys = new List<float>();
            foreach (float scale in tries)
            {
                float pw = w * scale;
                float ph = h * scale;
                if (pw <= 0f || ph <= 0f)
                {
                    continue;
                }

                // Candidate edges: the dropped spot, the room's edges and the edges of everything busy.
                xs.Clear();
                ys.Clear();
                xs.Add(wantLeft);
                xs.Add(room.X + gap);
                xs.Add(room.XMax - gap - pw);
                ys.Add(wantTop);
                ys.Add(room.YMax - gap);
                ys.Add(room.Y + gap + ph);
                if (busy != null)
                {
                    foreach (Box thing in busy)
                    {
                        // Each busy box adds a spot past its right side, left of its left side,
                        // aligned with its left edge, and above and below it.
                        xs.Add(thing.XMax + gap);
                        xs.Add(thing.X - gap - pw);
                        xs.Add(thing.X);
                        ys.Add(thing.YMax);
                        ys.Add(thing.Y - gap);
                        ys.Add(thing.YMax + gap + ph);
                    }
                }

                bool clear = false;
                float dropped = float.MaxValue;
                Pick winner = new Pick();
                // Every pairing of a candidate x and top is tested, so the work grows with the
                // square of the busy count.
                foreach (float left in xs)
                {
                    foreach (float topEdge in ys)
                    {
                        Box want = new Box(left, topEdge - ph, pw, ph);
                        // Touches grows the box by the gap, so a clear spot also keeps a gap's
                        // distance from busy boxes, stricter than Fit's overlap test.
                        if (!Inside(room, want, gap) || Touches(busy, want, gap))
                        {
                            continue;
                        }

                        // The nearest to where it was dropped wins at this scale.
                        float movedX = left - wantLeft;
                        float movedY = topEdge - wantTop;
                        float sq = movedX * movedX + movedY * movedY;
                        // Strict less-than, so among equally near spots the first one listed wins.
                        if (sq < dropped)
                        {
                            dropped = sq;
                            clear = true;
                            winner = new Pick { Columns = 0, Left = left, Top = topEdge, Scale = scale, Clear = true, Corner = 0 };
                        }
                    }
                }

                // Larger scales come first, so the first scale with any clear spot decides, even
                // if a smaller one lands nearer.
                if (clear)
                {
                    return winner;
                }
            }

            // Here Clear is false and the panel may overlap or leave the room.
            return new Pick { Columns = 0, Left = wantLeft, Top = wantTop, Scale = floor, Clear = false, Corner = 0 };
        }

        // Whether the box, grown by the gap, overlaps anything busy.
        internal static bool Touches(IList<Box> busy, Box want, float gap)
        {
            if (busy == null)
            {
                return false;
            }
            // Grows by half the gap on each side, so W and H grow by a full gap in all.
            Box grown = new Box(want.X - gap * 0.5f, want.Y - gap * 0.5f, want.W + gap, want.H + gap);
            foreach (Box thing in busy)
            {
                if (grown.Overlaps(thing))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool Inside(Box room, Box want, float gap)
        {
            // 0.01 of slack, so a box placed exactly on the gap line is not lost to float
            // rounding.
            return want.X >= room.X + gap - 0.01f && want.XMax <= room.XMax - gap + 0.01f
                && want.Y >= room.Y + gap - 0.01f && want.YMax <= room.YMax - gap + 0.01f;
        }

        private static float Shared(IList<Box> busy, Box want)
        {
            float shared = 0f;
            if (busy == null)
            {
                return 0f;
            }
            foreach (Box thing in busy)
            {
                shared += want.Shared(thing);
            }
            return shared;
        }
    }

    // Readable names for snap points.
    internal static class SnapPointNames
    {
        // How far from the middle along an axis a position must be to count as off it.
        private const float Room = 0.05f;

        // Names each position by where it lies in the set's bounds: Top or Bottom, Right or Left,
        // Front or Back, or Centre where it is in the middle on every axis.
        internal static string[] Positions(IList<UnityEngine.Vector3> at)
        {
            // A null or empty list gives an empty array.
            string[] tokens = new string[at != null ? at.Count : 0];
            if (tokens.Length == 0)
            {
                return tokens;
            }
            UnityEngine.Vector3 low = at[0], high = at[0];
            foreach (UnityEngine.Vector3 spot in at)
            {
                low = UnityEngine.Vector3.Min(low, spot);
                high = UnityEngine.Vector3.Max(high, spot);
            }
            UnityEngine.Vector3 middle = (low + high) * 0.5f;
            UnityEngine.Vector3 reach = high - low;
            for (int i = 0; i < at.Count; i++)
            {
                System.Text.StringBuilder word = new System.Text.StringBuilder();
                // An axis the set barely spans is left out of every name, so a flat row of points
                // is named only along the axes it spreads over.
                if (reach.y > Room)
                {
                    word.Append(at[i].y > middle.y + Room ? "Top" : at[i].y < middle.y - Room ? "Bottom" : "");
                }
                if (reach.x > Room)
                {
                    word.Append(at[i].x > middle.x + Room ? "Right" : at[i].x < middle.x - Room ? "Left" : "");
                }
                if (reach.z > Room)
                {
                    word.Append(at[i].z > middle.z + Room ? "Front" : at[i].z < middle.z - Room ? "Back" : "");
                }
                // Centre is used when the point sits within Room of the middle on every axis that
                // counts.
                tokens[i] = word.Length == 0 ? "Centre" : word.ToString();
            }

            // Names that repeat each get their ordinal appended.
            Dictionary<string, int> makes = new Dictionary<string, int>();
            foreach (string token in tokens)
            {
                int earlier;
                makes[token] = (makes.TryGetValue(token, out earlier) ? earlier : 0) + 1;
            }
            Dictionary<string, int> dealt = new Dictionary<string, int>();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (makes[tokens[i]] <= 1)
                {
                    continue;
                }
                int count;
                count = (dealt.TryGetValue(tokens[i], out count) ? count : 0) + 1;
                dealt[tokens[i]] = count;
                tokens[i] = tokens[i] + count;
            }
            return tokens;
        }

        // The readable name of a snap point: Mid_, Quarter_ and Back_ names are spelled out, any other
        // name is read as words, and an unnamed one is read from its position.
        internal static string Read(string name, string spot)
        {
            string held = name ?? "";
            if (held.StartsWith("Mid_"))
            {
                // Mid_ names need exactly two axes joined by a dash; any other shape falls through
                // to the later tests.
                string[] axes = held.Substring(4).Split('-');
                if (axes.Length == 2)
                {
                    return Loc.T("newest_snap_mid", Words(axes[0]), Words(axes[1]));
                }
            }
            if (held.StartsWith("Quarter_"))
            {
                string rest = held.Substring(8);
                // The part after the last underscore is passed on as it stands, and the part
                // before it must hold two axes.
                int mark = rest.LastIndexOf('_');
                if (mark > 0)
                {
                    string[] axes = rest.Substring(0, mark).Split('-');
                    if (axes.Length == 2)
                    {
                        return Loc.T("newest_snap_quarter", Words(axes[0]), Words(axes[1]), rest.Substring(mark + 1));
                    }
                }
            }
            if (held.StartsWith("Back_"))
            {
                return Loc.T("newest_snap_backof", Words(held.Substring(5)));
            }
            // A name that is all punctuation or only snap point leaves nothing to read, so the
            // position is used.
            if (Bare(held).Length > 0)
            {
                return Words(held);
            }
            return string.IsNullOrEmpty(spot) ? Loc.T("newest_snap_point") : Words(spot);
        }

        // A name with "snap point" taken out and only its ASCII letters and digits left.
        internal static string Bare(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            // Removes snap point or snappoint in any case before filtering, so those words never
            // become part of the name.
            string stripped = System.Text.RegularExpressions.Regex.Replace(name, "snap_?point", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.StringBuilder bare = new System.Text.StringBuilder();
            foreach (char c in stripped)
            {
                // The c < 128 test keeps only ASCII, since char.IsLetterOrDigit also accepts other
                // scripts.
                if (c < 128 && char.IsLetterOrDigit(c))
                {
                    bare.Append(c);
                }
            }
            return bare.ToString();
        }

        // A token split into words, each translated where a key for it exists, joined with spaces.
        private static string Words(string token)
        {
            string bare = Bare(token);
            if (bare.Length == 0)
            {
                return Loc.T("newest_snap_point");
            }
            List<string> spelled = new List<string>();
            // A split falls after a lower-case letter before a capital or a digit, and between a digit
            // and a letter.
            foreach (string word in System.Text.RegularExpressions.Regex.Split(bare,
                @"(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[A-Za-z])"))
            {
                if (word.Length == 0)
                {
                    continue;
                }
                string key = "newest_snap_" + word.ToLowerInvariant();
                // A word with no English key is shown lower-cased as it stands.
                spelled.Add(Loc.Has("English", key) ? Loc.T(key) : word.ToLowerInvariant());
            }
            return spelled.Count > 0 ? string.Join(" ", spelled.ToArray()) : Loc.T("newest_snap_point");
        }
    }
}
