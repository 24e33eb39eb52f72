/*
 * Simulates where one spring's water goes, as a coroutine that the caller steps with MoveNext
 * after granting sample and time budgets through Allow. Run walks downhill from the start cell to
 * a low point, then Flood runs a priority flood from there to find the level the water reaches
 * within its cell budget. Each lake found is recorded into Cells, CellLevels, CellLakes and Lakes,
 * and any spill is followed along the flood's parent links down to the next floor, for up to eight
 * stages. Terrain, ceiling and wall queries are cached in _samples and _edges and charged to
 * _taken, which Busy compares against the budget. Component, Chain, Reach and Shore read the state
 * left by the most recent Flood, so they are only meaningful after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CysaRa.Content
{
    /// Decides whether a spring pours water onto the world and where it ends up.
    ///
    /// The water descends to a floor, fills it up to the rim it can cross, and
    /// follows the spill down to the next floor. A lake larger than the water
    /// can fill is capped at the level the budget allows; where no lake forms,
    /// the water stands as a puddle around the spring.
    internal sealed class WaterBasin
    {
        /// <summary>
        /// The outcome of one Flood pass. Level is the water level chosen, and Top is the highest
        /// level the flood climbed to. Capped means the budget stopped the lake below where it
        /// would naturally stop, with CapHigh the upper bound for the level search. Needed is the
        /// number of cells a capped lake would take, and Open means that count hit the exploration
        /// limit before the lake closed. NextX and NextZ mark the lowest cell found past the
        /// saddle, where a spill chain ends.
        /// </summary>
        private sealed class Flow
        {
            internal int X;
            internal int Z;
            internal float Bottom;
            /// <summary>
            /// NaN until the flood finishes and records the level it reached.
            /// </summary>
            internal float Top = float.NaN;
            internal float Level;
            internal float Saddle;
            internal bool Spill;
            internal bool Capped;
            internal float CapHigh;
            internal int Needed;
            internal bool Open;
            internal bool Held;
            internal int NextX;
            internal int NextZ;
            /// <summary>
            /// int.MaxValue places no absorption-order limit on Component; a capped flood lowers it
            /// to the number of cells absorbed when the cap was hit.
            /// </summary>
            internal int CapIndex = int.MaxValue;
        }

        /// <summary>
        /// A heap entry. Priority is the height the water must reach to enter the cell, and Order
        /// is a running counter that breaks ties.
        /// </summary>
        private struct Node
        {
            internal float Priority;
            internal int Order;
            internal int X;
            internal int Z;
            /// <summary>
            /// Set when the cell was reached across a sealed wall, or is a tight cell that rises
            /// above the cell it was reached from; either way the water is held there.
            /// </summary>
            internal bool Sealed;
        }

        /// <summary>
        /// The four side neighbours. In Downhill a later side replaces an earlier one only when it
        /// is lower by more than Flat, so on ties the first in this order wins.
        /// </summary>
        private static readonly (int, int)[] Sides =
        {
            (1, 0), (-1, 0), (0, 1), (0, -1)
        };

        internal const float SpillMargin = 0.05f;
        /// <summary>
        /// The gap kept between water and a ceiling, and the amount a level stays below a saddle or
        /// wall it stops at.
        /// </summary>
        internal const float Clearance = 0.05f;
        /// <summary>
        /// A flood must rise at least this far above its floor to count as a lake; puddle cells may
        /// also sit this far below the spring.
        /// </summary>
        internal const float PuddleBelow = 0.2f;
        internal const float PuddleAbove = 0.05f;
        /// <summary>
        /// Compared squared, so puddle cells lie within a squared distance of 9 from the spring.
        /// </summary>
        internal const float PuddleRadius = 3f;
        internal const float MinDepth = 0.2f;
        /// <summary>
        /// A stream step needs this much headroom, and a barrier at or above the current ground
        /// plus this much blocks the step.
        /// </summary>
        internal const float RunDepth = 0.3f;
        /// <summary>
        /// Stream points are drawn this far above the ground.
        /// </summary>
        internal const float RunLift = 0.05f;
        // A dry stream that falls less than this is not drawn.
        internal const float MinFall = 1f;
        internal const float HoleDepth = 0.5f;
        // A start cell whose ground stands this far above the spring is moved
        // to a neighbouring cell.
        internal const float StartAbove = 0.5f;
        internal const float WallRise = 0.3f;
        internal const float SealRise = 0.05f;

        /// <summary>
        /// Tolerance for height comparisons, so nearly equal floats count as level.
        /// </summary>
        private const float Flat = 0.001f;
        /// <summary>
        /// Extra descent steps allowed on the first stage only; each hop in Reach also gets them.
        /// </summary>
        private const int DescentSteps = 24;
        private const int MaxStages = 8;
        /// <summary>
        /// Halvings in the capped-level search: 14 halvings shrink the search range by a factor of
        /// 16384.
        /// </summary>
        private const int SearchSteps = 14;
        // A room is seen whole though the spring cannot fill it.
        private const int ExploreFactor = 4;
        /// <summary>
        /// Upper bound on cells a flood explores, and on the length of a spill chain.
        /// </summary>
        private const int MaxExplore = 5000;
        /// <summary>
        /// The walk stops descending once this many samples have been charged.
        /// </summary>
        private const int MaxSamples = 20000;
        /// <summary>
        /// Hollows Reach may climb out of while following another spring's water.
        /// </summary>
        private const int Hops = 6;
        /// <summary>
        /// Cells Reach may look at while searching for the way out of one hollow.
        /// </summary>
        private const int HopCells = 48;
        /// <summary>
        /// Cells farther than this along either axis from the current start cell are ignored.
        /// </summary>
        private const int Radius = 128;
        // Points kept for a stream to draw; the rest are dropped.
        private const int MaxPoints = 96;

        /// <summary>
        /// Called only from Sample, which caches each result.
        /// </summary>
        private readonly Func<int, int, BasinSample> _sampler;
        /// <summary>
        /// Given the two cells and the open span between floor and roof, it reports any wall
        /// standing between them. It may be null, in which case open pairs have no barrier.
        /// </summary>
        private readonly Func<int, int, int, int, float, float, BasinWall> _wall;
        /// <summary>
        /// Cells of other springs whose water may join this basin.
        /// </summary>
        private readonly IList<(int, int)> _others;
        /// <summary>
        /// Not readonly because Run may move the start beside the spring, and Far measures from the
        /// moved cell.
        /// </summary>
        private int _startX;
        private int _startZ;
        private readonly float _sourceX;
        private readonly float _sourceZ;
        private readonly float _sourceHeight;
        private readonly float _maxLevel;
        private readonly float _sea;
        private readonly int _perSource;
        private readonly int _run;
        /// <summary>
        /// Barrier heights per cell pair, keyed as described in Barrier so that both directions
        /// share one entry.
        /// </summary>
        private readonly Dictionary<(int, int, int), float> _edges = new Dictionary<(int, int, int), float>();
        /// <summary>
        /// Edges whose wall was reported sealed, with the same keys as _edges.
        /// </summary>
        private readonly HashSet<(int, int, int)> _sealed = new HashSet<(int, int, int)>();
        /// <summary>
        /// Every sample taken so far. GroundAt, Shore, Wet and PuddleCell read it without taking
        /// new samples.
        /// </summary>
        private readonly Dictionary<(int, int), BasinSample> _samples = new Dictionary<(int, int), BasinSample>();
        /// <summary>
        /// Binary min-heap of flood nodes, ordered by Less.
        /// </summary>
        private readonly List<Node> _heap = new List<Node>();
        /// <summary>
        /// For the current Flood, maps each absorbed cell to its position in _absorbList. Component
        /// uses that position to cut a capped lake at CapIndex.
        /// </summary>
        private readonly Dictionary<(int, int), int> _absorbed = new Dictionary<(int, int), int>();
        private readonly List<(int, int)> _absorbList = new List<(int, int)>();
        /// <summary>
        /// The cell each cell was reached from on its best route. The flood start is its own
        /// parent, which ends the walk in Chain.
        /// </summary>
        private readonly Dictionary<(int, int), (int, int)> _parents = new Dictionary<(int, int), (int, int)>();
        /// <summary>
        /// The lowest entry height pushed for each cell; a popped node above it is stale and
        /// dropped.
        /// </summary>
        private readonly Dictionary<(int, int), float> _best = new Dictionary<(int, int), float>();
        /// <summary>
        /// Cells already under a lake from an earlier stage. Descents, floods and components treat
        /// them as taken.
        /// </summary>
        private readonly HashSet<(int, int)> _wet = new HashSet<(int, int)>();
        /// <summary>
        /// Indices into _others already added to the budget, so no spring is counted twice.
        /// </summary>
        private readonly HashSet<int> _counted = new HashSet<int>();
        /// <summary>
        /// _taken may grow up to this before Busy pauses the walk.
        /// </summary>
        private int _limit = int.MaxValue;
        /// <summary>
        /// A Stopwatch timestamp; 0 means no time limit.
        /// </summary>
        private long _until;
        /// <summary>
        /// Insertion counter, so nodes of equal priority pop in the order they were pushed.
        /// </summary>
        private int _order;
        private Flow _flow;
        private bool _reached;
        /// <summary>
        /// Springs newly found by the last CountOthers pass.
        /// </summary>
        private int _added;
        /// <summary>
        /// Work charged so far: one per new sample and per wall query, ten more for each wall
        /// found, and a share of every Component.
        /// </summary>
        private int _taken;

        // Steps the first descent walked.
        internal int Descended;

        // The headroom the walk was authorized to spend, for reporting only.
        internal int DescentLimit;

        // The basin reached ground it had not sampled, so it gave up.
        internal bool Unknown;

        internal bool Done;

        // No lake formed, so the water stands as a puddle around the spring.
        internal bool Puddle;

        /// <summary>
        /// The first lake was limited by the budget, or no lake formed even though a capped flood
        /// rose at least half a unit.
        /// </summary>
        internal bool Capped;

        // The water ran to the sea.
        internal bool Sea;

        // The first lake is held by a sealed wall.
        internal bool Held;

        /// <summary>
        /// After Run, the total cell budget including every joining spring; MakePuddle places at
        /// most this many cells.
        /// </summary>
        internal int Cap;
        /// <summary>
        /// Positive for the cells a capped lake would need, negative when that count was cut off by
        /// the exploration limit, and 0 when not capped.
        /// </summary>
        internal int Needed;

        internal int Sources = 1;

        internal float Level;
        /// <summary>
        /// Ground of the original start cell, recorded before any move; NaN until Run samples it.
        /// </summary>
        internal float StartGround = float.NaN;
        /// <summary>
        /// Lowest height over which water could leave the first lake, set by Shore; NaN when no rim
        /// cell was found.
        /// </summary>
        internal float Rim = float.NaN;

        // The cell the walk began on, beside the spring when the spring's own
        // cell stands too high.
        internal int StartX;
        internal int StartZ;
        internal bool Moved;

        internal int WallCells;

        /// <summary>
        /// Cells, CellLevels and CellLakes are parallel lists with one entry per wet cell.
        /// </summary>
        internal readonly List<(int X, int Z)> Cells = new List<(int X, int Z)>();
        internal readonly List<float> CellLevels = new List<float>();
        internal readonly List<int> CellLakes = new List<int>();
        /// <summary>
        /// Each lake's First and Count mark its range in Cells.
        /// </summary>
        internal readonly List<BasinLake> Lakes = new List<BasinLake>();

        /// <summary>
        /// Each stream is a list of (x, y, z) points.
        /// </summary>
        internal readonly List<List<(float, float, float)>> Streams =
            new List<List<(float, float, float)>>();

        /// <summary>
        /// The per-spring budget is raised to at least 1 and the run to at least 0. Cap starts at
        /// one spring's budget and Run replaces it at the end.
        /// </summary>
        internal WaterBasin(int startX, int startZ, float sourceX, float sourceZ,
            float sourceHeight, float maxLevel, float sea, int perSource, int run,
            Func<int, int, BasinSample> sampler,
            Func<int, int, int, int, float, float, BasinWall> wall,
            IList<(int X, int Z)> others)
        {
            _startX = startX;
            _startZ = startZ;
            StartX = startX;
            StartZ = startZ;
            _sourceX = sourceX;
            _sourceZ = sourceZ;
            _sourceHeight = sourceHeight;
            _maxLevel = maxLevel;
            _sea = sea;
            _perSource = Math.Max(1, perSource);
            _run = Math.Max(0, run);
            _sampler = sampler;
            _wall = wall;
            _others = others;
            Cap = _perSource;
        }

        /// <summary>
        /// Grants samples with no time limit.
        /// </summary>
        internal void Allow(int samples)
        {
            Allow(samples, 0);
        }

        internal void Allow(int samples, long until)
        {
            // The limit is counted from what has already been taken and grants at least one
            // sample, so each grant lets the walk move on. An until of 0 turns the time check off.
            _limit = _taken + Math.Max(1, samples);
            _until = until;
        }

        /// The ground already known here, without changing the budget.
        internal BasinSample GroundAt(int x, int z)
        {
            // A cell never sampled yields the type's default value.
            _samples.TryGetValue((x, z), out var sample);
            return sample;
        }

        /// <summary>
        /// Only the first request for a cell calls the sampler and is charged; repeats come from
        /// the cache.
        /// </summary>
        private BasinSample Sample(int x, int z)
        {
            if (_samples.TryGetValue((x, z), out var sample)) return sample;
            sample = _sampler(x, z);
            _taken++;
            _samples[(x, z)] = sample;
            return sample;
        }

        /// <summary>
        /// The lowest height water must reach to pass between two side neighbours. It is
        /// float.MaxValue when either cell is unknown or solid, the wall's top when a wall stands
        /// between them, and negative infinity when nothing stands between them.
        /// </summary>
        private float Barrier(int ax, int az, int bx, int bz)
        {
            // The key is the pair's lower cell plus a flag for steps along z. For example,
            // (3,5)-(2,5) and (2,5)-(3,5) both give (2,5,0).
            var vertical = ax == bx ? 1 : 0;
            var key = ax < bx || az < bz ? (ax, az, vertical) : (bx, bz, vertical);
            if (_edges.TryGetValue(key, out var value)) return value;
            var a = Sample(ax, az);
            var b = Sample(bx, bz);
            value = float.NegativeInfinity;
            if (!a.Known || !b.Known || a.Solid || b.Solid) value = float.MaxValue;
            else if (_wall != null)
            {
                // The wall is asked about only the span both cells leave open: from the higher
                // floor up to the lower roof less the clearance, capped at just above the highest
                // allowed level.
                var feet = Math.Max(a.Ground, b.Ground);
                var head = Math.Min(Math.Min(a.Ceiling, b.Ceiling) - Clearance,
                    _maxLevel + 0.2f);
                if (head > feet)
                {
                    _taken++;
                    var wall = _wall(ax, az, bx, bz, feet, head);
                    if (wall.Any)
                    {
                        // A wall costs more than a plain sample
                        _taken += 10;
                        value = wall.Top;
                        if (wall.Sealed) _sealed.Add(key);
                    }
                }
            }

            _edges[key] = value;
            return value;
        }

        /// <summary>
        /// Uses the same key as Barrier and only reflects edges Barrier has already evaluated.
        /// </summary>
        private bool SealedBetween(int ax, int az, int bx, int bz)
        {
            var vertical = ax == bx ? 1 : 0;
            var key = ax < bx || az < bz ? (ax, az, vertical) : (bx, bz, vertical);
            return _sealed.Contains(key);
        }

        // The walk pauses when its sample or time budget runs out.
        private bool Busy()
        {
            // && binds tighter than ||, so the time check only applies when a deadline was set.
            return _taken >= _limit || _until != 0 && Stopwatch.GetTimestamp() >= _until;
        }

        /// <summary>
        /// A square box around the current start cell, not a circle.
        /// </summary>
        private bool Far(int x, int z)
        {
            return Math.Abs(x - _startX) > Radius || Math.Abs(z - _startZ) > Radius;
        }

        // The lowest open neighbour below this cell, or this cell where none is
        // lower. Returns -1 when a neighbour has not been sampled.
        private int Downhill(int x, int z, out int bx, out int bz)
        {
            // Starts at the current cell so that, when no step is taken, the outputs name the cell
            // itself.
            bx = x;
            bz = z;
            var here = Sample(x, z);
            var best = here.Ground;
            foreach (var side in Sides)
            {
                var nx = x + side.Item1;
                var nz = z + side.Item2;
                var next = Sample(nx, nz);
                // An unsampled neighbour aborts the whole choice, even when a lower side was
                // already found.
                if (!next.Known) return -1;
                if (next.Solid || next.Ground >= best - Flat) continue;
                // A side is refused when it is out of range, lacks stream headroom, is already
                // wet, or is blocked by a barrier at or above the current ground plus RunDepth.
                if (Far(nx, nz) || next.Ceiling < next.Ground + RunDepth ||
                    _wet.Contains((nx, nz)) ||
                    Barrier(x, z, nx, nz) >= here.Ground + RunDepth) continue;
                best = next.Ground;
                bx = nx;
                bz = nz;
            }

            return bx == x && bz == z ? 0 : 1;
        }

        /// <summary>
        /// Yields false whenever the budget runs out or a sub-walk pauses; the caller grants more
        /// with Allow and keeps calling MoveNext until Done. Each stage descends to a low point,
        /// floods it, records any lake, then follows the spill to the next floor.
        /// </summary>
        internal IEnumerator<bool> Run()
        {
            var sample = Sample(_startX, _startZ);
            if (!sample.Known)
            {
                Unknown = true;
                Done = true;
                yield break;
            }

            StartGround = sample.Ground;
            // Ground well above the spring: start from a neighbouring cell instead.
            if (!sample.Solid && sample.Ground > _sourceHeight + StartAbove && Beside(out var sx, out var sz))
            {
                _startX = sx;
                _startZ = sz;
                StartX = sx;
                StartZ = sz;
                Moved = true;
                // The sample is already cached, since Beside sampled this cell.
                sample = Sample(_startX, _startZ);
            }

            // A solid cell holds no water.
            if (sample.Solid)
            {
                Done = true;
                yield break;
            }

            // budget is the cell allowance, including springs that join, and used is the number of
            // cells placed in lakes.
            var budget = _perSource;
            var used = 0;
            var x = _startX;
            var z = _startZ;
            // The first stream starts at the spring's height over the start cell.
            var points = new List<(float, float, float)>
            {
                (_startX, _sourceHeight, _startZ)
            };
            var pointCells = new List<(int, int)> { (_startX, _startZ) };
            // The index from which EndStream looks for a lake entry: 0 for the first stream, and 1
            // later so that the departure point inside the previous lake is skipped.
            var from = 0;
            var run = 0;
            // The first descent may take its own steps on top of the run.
            var runLimit = DescentSteps + _run;
            DescentLimit = runLimit;
            var open = true;
            for (var stage = 0; stage < MaxStages; stage++)
            {
                var ended = false;
                while (true)
                {
                    // After resuming, the step proceeds whether or not the new grant covers it.
                    if (Busy()) yield return false;
                    if (Sample(x, z).Ground < _sea)
                    {
                        // Below sea level the water joins the sea.
                        Sea = true;
                        // The stream's last point is lowered to sea level.
                        points[points.Count - 1] = (x, _sea, z);
                        ended = true;
                        break;
                    }

                    // Walking into an earlier lake, or past the global sample ceiling, ends the
                    // walk.
                    if (_wet.Contains((x, z)) || _taken > MaxSamples)
                    {
                        ended = true;
                        break;
                    }

                    var step = Downhill(x, z, out var bx, out var bz);
                    if (step < 0)
                    {
                        Unknown = true;
                        Done = true;
                        yield break;
                    }

                    // A local low point: leave the descent and flood here.
                    if (step == 0) break;
                    // Too many steps: the stream ends dry where it stands.
                    if (run >= runLimit)
                    {
                        ended = true;
                        break;
                    }

                    x = bx;
                    z = bz;
                    run++;
                    AddPoint(points, pointCells, x, z, Sample(x, z).Ground + RunLift);
                }

                if (stage == 0) Descended = run;

                if (ended || budget - used <= 0) break;

                // Flood again while other springs drain into this basin, each
                // adding its own budget.
                while (true)
                {
                    // The flood gets only the cells not yet used; its pauses are passed through to
                    // the caller.
                    var flood = Flood(x, z, budget - used);
                    while (flood.MoveNext()) yield return false;
                    if (Unknown)
                    {
                        Done = true;
                        yield break;
                    }

                    // Other springs whose water reaches the flooded area each add a full budget,
                    // and the same low point is flooded again with the larger allowance. _counted
                    // keeps a spring from being added twice, so the loop ends.
                    var count = CountOthers();
                    while (count.MoveNext()) yield return false;
                    if (_added == 0) break;
                    budget += _added * _perSource;
                    Sources += _added;
                }

                var flow = _flow;
                // A capped flood counts only when it climbed at least half a unit above its floor.
                var capMet = flow.Capped && flow.Top >= flow.Bottom + 0.5f;
                // A lake forms when the level stands at least PuddleBelow above the floor, or when
                // a capped, closed flood rose above it. With CapIndex, only cells absorbed before
                // the cap are taken.
                var lakeCells = flow.Level >= flow.Bottom + PuddleBelow ||
                                capMet && !flow.Open && flow.Level > flow.Bottom + Flat
                    ? Component(flow.Level, flow.CapIndex)
                    : new List<(int, int)>();
                // Built before the lake cells are marked wet; it runs from the flood start to the
                // spill cell.
                var chain = flow.Spill ? Chain(flow.NextX, flow.NextZ) : null;
                var chainFrom = 1;
                if (lakeCells.Count > 0)
                {
                    var lakeIndex = Lakes.Count;
                    // First is taken before the lake's cells are appended, so First and Count
                    // describe its range in Cells.
                    Lakes.Add(new BasinLake
                    {
                        Level = flow.Level,
                        Bottom = flow.Bottom,
                        First = Cells.Count,
                        Count = lakeCells.Count,
                        Capped = flow.Capped
                    });
                    var lake = new HashSet<(int, int)>(lakeCells);
                    if (lakeIndex == 0)
                    {
                        // Rim, wall count and Held describe the first lake only.
                        Shore(lake);
                        Held = flow.Held;
                    }

                    foreach (var cell in lakeCells)
                    {
                        _wet.Add(cell);
                        Cells.Add(cell);
                        CellLevels.Add(flow.Level);
                        CellLakes.Add(lakeIndex);
                    }

                    used += lakeCells.Count;
                    if (lakeIndex == 0)
                    {
                        Capped = flow.Capped;
                        // Needed is signed: negative when the count was Open.
                        Needed = flow.Capped
                            ? (flow.Open ? -Math.Max(1, flow.Needed) : Math.Max(1, flow.Needed))
                            : 0;
                    }

                    // The stream that fed this lake is cut where it enters the lake and ends at
                    // the lake's level.
                    EndStream(points, pointCells, from, flow.Level, lake);
                    open = false;
                    points = new List<(float, float, float)>();
                    pointCells = new List<(int, int)>();

                    if (chain != null)
                    {
                        // The stream leaves from the last chain cell inside the lake
                        var departure = 0;
                        for (var i = 0; i < chain.Count; i++)
                            if (lake.Contains(chain[i])) departure = i;
                        var (cx, cz) = chain[departure];
                        AddPoint(points, pointCells, cx, cz, flow.Level);
                        // Later streams have only the run, not the extra descent steps, and begin
                        // just past the departure.
                        chainFrom = departure + 1;
                        from = 1;
                        run = 0;
                        runLimit = _run;
                    }
                }
                else if (capMet && Lakes.Count == 0)
                {
                    Capped = true;
                    Needed = flow.Open
                        ? -Math.Max(1, flow.Needed)
                        : Math.Max(1, flow.Needed);
                }

                // The stages end when nothing spills, the budget is spent, no run is allowed, or
                // there is no chain.
                if (!flow.Spill || budget - used <= 0 || _run <= 0 || chain == null)
                    break;
                open = true;
                // Follow the spill chain down to where the water settles.
                var stop = Settle(chain, chainFrom,
                    lakeCells.Count > 0 ? float.NegativeInfinity : flow.Level);
                var here = Sample(chain[stop].Item1, chain[stop].Item2).Ground;
                var full = false;
                // Only cells more than half a unit above the settling point use up the run, so low
                // ground near the end is free.
                for (var i = chainFrom; i <= stop; i++)
                {
                    // Cells well above the settling point count against the run
                    if (Sample(chain[i].Item1, chain[i].Item2).Ground > here + 0.5f)
                    {
                        if (run >= runLimit)
                        {
                            full = true;
                            break;
                        }

                        run++;
                    }

                    var (ox, oz) = chain[i];
                    x = ox;
                    z = oz;
                    AddPoint(points, pointCells, x, z, Sample(x, z).Ground + RunLift);
                }

                // Past the run limit the stream ends here.
                if (full || pointCells.Count == 0) break;
            }

            // A stream still open at the end reached no lake and is kept as a dry stream.
            if (open) EndStream(points, pointCells, from, float.NaN, null);

            Cap = budget;
            // With no lake cells at all, the water stands as a puddle at the spring.
            if (Cells.Count == 0)
                MakePuddle();
            else Level = Lakes[0].Level;
            Done = true;
        }

        // The lowest cell along the chain before the level rises above it, or
        // the chain's end when it never does.
        private int Settle(List<(int, int)> chain, int from, float gate)
        {
            var best = chain.Count - 1;
            var deepest = float.MaxValue;
            var settled = false;
            for (var i = from; i < chain.Count; i++)
            {
                var (cx, cz) = chain[i];
                var ground = Sample(cx, cz).Ground;
                var level = i > 0 ? Math.Max(ground,
                    Barrier(chain[i - 1].Item1, chain[i - 1].Item2, cx, cz)) : ground;
                if (!settled)
                {
                    // Cells below the gate come before the stream begins
                    if (level < gate) continue;
                    settled = true;
                }

                if (level > deepest + 0.2f + RunLift) return best;
                if (ground < deepest)
                {
                    deepest = ground;
                    best = i;
                }
            }

            return chain.Count - 1;
        }

        // The cell nearest the spring among the four it stands over whose
        // ground does not rise above it.
        private bool Beside(out int bx, out int bz)
        {
            bx = _startX;
            bz = _startZ;
            var px = (int)Math.Floor(_sourceX);
            var pz = (int)Math.Floor(_sourceZ);
            var best = float.MaxValue;
            var found = false;
            for (var dx = 0; dx <= 1; dx++)
            for (var dz = 0; dz <= 1; dz++)
            {
                var x = px + dx;
                var z = pz + dz;
                if (x == _startX && z == _startZ) continue;
                var sample = Sample(x, z);
                if (!sample.Known || sample.Solid || sample.Ground > _sourceHeight + StartAbove)
                    continue;
                var ex = x - _sourceX;
                var ez = z - _sourceZ;
                var d = ex * ex + ez * ez;
                if (d >= best) continue;
                best = d;
                bx = x;
                bz = z;
                found = true;
            }

            return found;
        }

        // Counts the cells around the lake and finds the lowest entry over its rim.
        private void Shore(HashSet<(int, int)> lake)
        {
            var walls = new HashSet<(int, int)>();
            var rim = float.MaxValue;
            foreach (var cell in lake)
            foreach (var side in Sides)
            {
                var wx = cell.Item1 + side.Item1;
                var wz = cell.Item2 + side.Item2;
                if (lake.Contains((wx, wz))) continue;
                walls.Add((wx, wz));
                if (_samples.TryGetValue((wx, wz), out var sample) &&
                    sample.Known && !sample.Solid)
                {
                    var entry = Math.Max(sample.Ground,
                        Barrier(cell.Item1, cell.Item2, wx, wz));
                    if (entry < rim) rim = entry;
                }
            }

            WallCells = walls.Count;
            if (rim < float.MaxValue) Rim = rim;
        }

        private static void AddPoint(List<(float, float, float)> points,
            List<(int, int)> cells, int x, int z, float y)
        {
            points.Add((x, y, z));
            cells.Add((x, z));
        }

        /// <summary>
        /// Both lists are parallel. A dry stream that did not start past a lake needs at least
        /// MinFall of drop from its first point to its last. Streams keep their first MaxPoints
        /// points and are stored as a copy.
        /// </summary>
        private void EndStream(List<(float, float, float)> points,
            List<(int, int)> cells, int from, float level,
            HashSet<(int, int)> lake)
        {
            if (lake != null)
                for (var i = from; i < cells.Count; i++)
                    if (lake.Contains(cells[i]))
                    {
                        var (lx, lz) = cells[i];
                        // The stream ends at the lake's level where it enters it
                        points[i] = (lx, level, lz);
                        points.RemoveRange(i + 1, points.Count - i - 1);
                        cells.RemoveRange(i + 1, cells.Count - i - 1);
                        break;
                    }

            // A dry stream that barely falls is not drawn.
            if (points.Count < 2) return;
            if (lake == null && !Sea && from == 0 &&
                points[0].Item2 - points[points.Count - 1].Item2 < MinFall) return;
            if (points.Count > MaxPoints)
                points.RemoveRange(MaxPoints, points.Count - MaxPoints);
            Streams.Add(new List<(float, float, float)>(points));
        }

        // One pass of a priority flood from the cell, raising the level until
        // the water spills over a saddle, meets a wall or outgrows its budget.
        private IEnumerator<bool> Flood(int ex, int ez, int remaining)
        {
            var flow = new Flow{X = ex, Z = ez, Bottom = Sample(ex, ez).Ground};
            _flow = flow;
            _heap.Clear();
            _absorbed.Clear();
            _absorbList.Clear();
            _parents.Clear();
            _best.Clear();
            // The exploration allowance is four times the larger of the remaining budget and one
            // spring's budget, capped at MaxExplore. For example, 300 gives 1200, and 2000 is held
            // to 5000.
            var explore = Math.Min(Math.Max(remaining, _perSource) * ExploreFactor, MaxExplore);
            var level = flow.Bottom;
            var atLevel = 0;
            var episode = false;
            var saddle = 0f;
            var front = 0;
            var behind = 0;
            var low = float.MaxValue;
            var bestBehind = 0;
            var bestFront = 0;
            var measuring = false;
            var measured = false;
            var final = float.NaN;
            // The start is its own parent, which ends Chain's walk.
            _best[(ex, ez)] = flow.Bottom;
            _parents[(ex, ez)] = (ex, ez);
            Push(flow.Bottom, ex, ez, false);
            while (_heap.Count > 0)
            {
                if (Busy()) yield return false;
                var node = Pop();
                var cell = (node.X, node.Z);
                // Stale entries, for cells already absorbed or since reached more cheaply, are
                // dropped.
                if (_absorbed.ContainsKey(cell) || node.Priority > _best[cell] + Flat)
                    continue;
                var sample = _samples[cell];
                var priority = node.Priority;

                // A cell without headroom at the level is skipped
                if (sample.Ceiling < Math.Max(Math.Max(level, priority),
                    sample.Ground) + Clearance && priority >= level - Flat)
                    continue;

                if (priority < level - Flat)
                {
                    // Past a saddle: count what lies behind it before deciding
                    // whether the water spills there.
                    if (!episode)
                    {
                        episode = true;
                        saddle = level;
                        // front counts the absorbed cells, less those standing on the saddle's
                        // flat.
                        front = _absorbList.Count - atLevel;
                        behind = 0;
                        low = float.MaxValue;
                    }

                    // Cells without room under the saddle, or reached across a sealed edge, are
                    // not counted behind it.
                    if (sample.Ceiling < saddle + Clearance || node.Sealed)
                        continue;

                    behind++;
                    var wet = _wet.Contains(cell);
                    // The lowest cell behind the saddle that is not yet wet is where the spill
                    // chain will end.
                    if (sample.Ground < low && !wet)
                    {
                        low = sample.Ground;
                        flow.NextX = node.X;
                        flow.NextZ = node.Z;
                    }

                    if (measuring && behind > bestBehind)
                    {
                        bestBehind = behind;
                        bestFront = front;
                    }

                    var escape = sample.Ground < _sea || wet;
                    // Reaching an earlier lake merges into it: the level stops just below the
                    // saddle without a spill.
                    if (!measuring && wet)
                    {
                        final = saddle - Clearance;
                        break;
                    }

                    if (measuring)
                    {
                        // While measuring, the lake needs only the cells in front once the water
                        // escapes, the cells behind exceed those in front, or the exploration
                        // limit is passed.
                        if (escape || behind > Math.Max(front, 1) ||
                            front + behind > explore)
                        {
                            flow.Needed = front;
                            measured = true;
                            break;
                        }
                    }
                    else if (escape || front + behind > remaining)
                    {
                        flow.Spill = true;
                        flow.Saddle = saddle;
                        final = saddle - Clearance;
                        break;
                    }
                }
                else
                {
                    episode = false;
                    if (node.Sealed)
                    {
                        // A wall that would hold more water than the budget allows starts the
                        // capped measurement.
                        if (!measuring && _absorbList.Count > remaining &&
                            Component(priority - Clearance, int.MaxValue).Count > remaining)
                        {
                            measuring = true;
                            flow.Capped = true;
                            flow.CapIndex = _absorbList.Count;
                            flow.CapHigh = priority;
                        }

                        if (measuring)
                        {
                            flow.Needed = _absorbList.Count;
                            measured = true;
                            break;
                        }

                        // Held just below the wall, never below the current level
                        final = Math.Min(_maxLevel, Math.Max(level, priority - Clearance));
                        flow.Held = true;
                        break;
                    }

                    // Above the highest level allowed, or at an earlier lake, the level stops.
                    if (priority > _maxLevel || _wet.Contains(cell))
                    {
                        if (measuring)
                        {
                            flow.Needed = _absorbList.Count;
                            measured = true;
                            break;
                        }

                        // Stops just below the current level, or at the
                        // highest level allowed
                        final = Math.Min(_maxLevel, level - Clearance);
                        if (priority > _maxLevel) final = _maxLevel;
                        break;
                    }

                    if (priority > level + Flat)
                    {
                        // The level rises; past the budget the lake is capped
                        // and only measured from here on.
                        if (!measuring && _absorbList.Count > remaining &&
                            Component(priority - Clearance, int.MaxValue).Count > remaining)
                        {
                            measuring = true;
                            flow.Capped = true;
                            flow.CapIndex = _absorbList.Count;
                            flow.CapHigh = priority;
                        }

                        level = priority;
                        atLevel = 0;
                    }

                    // atLevel counts cells on the flat of the current level, which front later
                    // leaves out.
                    if (sample.Ground >= level - Flat) atLevel++;
                }

                _absorbed[cell] = _absorbList.Count;
                _absorbList.Add(cell);
                if (_absorbList.Count >= explore)
                {
                    // The exploration limit is reached.
                    if (measuring)
                    {
                        // With enough cells found behind a saddle, Needed is the front count at
                        // the best such saddle; otherwise the measurement is left Open.
                        if (bestBehind >= ExploreFactor)
                            flow.Needed = bestFront;
                        else
                        {
                            flow.Needed = _absorbList.Count;
                            flow.Open = true;
                        }

                        measured = true;
                    }
                    else
                        final = level - Clearance;

                    break;
                }

                foreach (var side in Sides)
                {
                    var nx = node.X + side.Item1;
                    var nz = node.Z + side.Item2;
                    var next = (nx, nz);
                    if (_absorbed.ContainsKey(next) || Far(nx, nz)) continue;
                    var neighbour = Sample(nx, nz);
                    // A cell we cannot see stops the pass
                    if (!neighbour.Known)
                    {
                        Unknown = true;
                        yield break;
                    }

                    if (neighbour.Solid) continue;
                    var passage = Barrier(node.X, node.Z, nx, nz);
                    // Impassable edges are not queued.
                    if (passage == float.MaxValue) continue;
                    var reach = Math.Max(neighbour.Ground, passage);
                    // A route no better than the best one is dropped
                    if (_best.TryGetValue(next, out var seen) && reach >= seen - Flat)
                        continue;
                    _best[next] = reach;
                    _parents[next] = cell;
                    // A sealed wall above the neighbour's ground holds the water
                    var edgeSealed = passage > neighbour.Ground &&
                                     SealedBetween(node.X, node.Z, nx, nz);
                    // So does a tight neighbour whose floor rises above this cell
                    var tight = neighbour.Tight &&
                                neighbour.Ground > sample.Ground + Clearance &&
                                neighbour.Ground >= passage;
                    // The neighbour is queued at the higher of its ground and the barrier.
                    Push(reach, nx, nz, edgeSealed || tight);
                }
            }

            _heap.Clear();
            flow.Top = level;
            // A measurement that ran out of cells counts everything absorbed.
            if (measuring && !measured) flow.Needed = _absorbList.Count;
            if (!measuring && float.IsNaN(final))
            {
                // When the heap runs dry with no stopping point, the level rises to just under the
                // room's lower-quartile roof, then is checked against the budget.
                final = Math.Min(_maxLevel, RoomRoof() - Clearance);
                if (_absorbList.Count > remaining &&
                    Component(final, int.MaxValue).Count > remaining)
                {
                    flow.Capped = true;
                    flow.CapIndex = _absorbList.Count;
                    flow.CapHigh = final;
                }
            }

            // Capped levels are found by bisection. At the floor the component is empty, so
            // lowLevel always fits the budget. For example, with Bottom 10 and CapHigh 12, the
            // first test is 11, and 14 steps end within about 0.0001.
            if (flow.Capped)
            {
                var lowLevel = flow.Bottom;
                var highLevel = flow.CapHigh;
                for (var i = 0; i < SearchSteps; i++)
                {
                    var mid = (lowLevel + highLevel) * 0.5f;
                    if (Component(mid, flow.CapIndex).Count <= remaining)
                        lowLevel = mid;
                    else highLevel = mid;
                }

                flow.Level = lowLevel;
                // A capped level does not spill
                flow.Spill = false;
            }
            else flow.Level = final;
        }

        /// <summary>
        /// Follows parents from the given cell back to the flood start, then reverses, so chain[0]
        /// is the start. At most MaxExplore + 1 cells are taken.
        /// </summary>
        private List<(int, int)> Chain(int x, int z)
        {
            var chain = new List<(int, int)>();
            var cell = (x, z);
            while (chain.Count <= MaxExplore)
            {
                chain.Add(cell);
                if (!_parents.TryGetValue(cell, out var parent)) break;
                if (parent == cell) break;
                cell = parent;
            }

            chain.Reverse();
            return chain;
        }

        // A roof height that a quarter of the absorbed cells' roofs stand below.
        private float RoomRoof()
        {
            var roofs = new List<float>(_absorbList.Count);
            foreach (var cell in _absorbList)
                roofs.Add(_samples[cell].Ceiling);
            if (roofs.Count == 0) return float.MaxValue;
            roofs.Sort();
            return roofs[roofs.Count / 4];
        }

        /// <summary>
        /// Resets _added, then tries each uncounted spring in range that is not on the start cell.
        /// </summary>
        private IEnumerator<bool> CountOthers()
        {
            _added = 0;
            if (_others == null) yield break;
            for (var i = 0; i < _others.Count; i++)
            {
                if (_counted.Contains(i)) continue;
                var (ox, oz) = _others[i];
                if (ox == _startX && oz == _startZ) continue;
                if (Far(ox, oz)) continue;
                var reach = Reach(ox, oz);
                while (reach.MoveNext()) yield return false;
                // A failed trace for another spring clears Unknown so it does not abort this
                // basin.
                if (Unknown)
                {
                    Unknown = false;
                }

                if (_reached)
                {
                    _counted.Add(i);
                    _added++;
                }
            }
        }

        // Whether another spring's water reaches this basin: it walks downhill,
        // then crosses the cheapest way out of each hollow, for a few hops.
        private IEnumerator<bool> Reach(int ox, int oz)
        {
            _reached = false;
            var x = ox;
            var z = oz;
            var open = new List<Node>();
            var seen = new HashSet<(int, int)>();
            for (var hop = 0; hop < Hops; hop++)
            {
                for (var step = 0; step <= DescentSteps + _run; step++)
                {
                    if (Busy()) yield return false;
                    if (_absorbed.ContainsKey((x, z)))
                    {
                        _reached = true;
                        yield break;
                    }

                    var next = Sample(x, z);
                    // Unknown, solid or sea ground ends the trace as not reached.
                    if (!next.Known || next.Solid || next.Ground < _sea) yield break;
                    var step2 = Downhill(x, z, out var bx, out var bz);
                    if (step2 < 0) yield break;
                    if (step2 == 0) break;
                    x = bx;
                    z = bz;
                }

                // Cheapest way out across whatever stands between.
                open.Clear();
                seen.Clear();
                var level = Sample(x, z).Ground;
                open.Add(new Node{Priority = level, X = x, Z = z});
                seen.Add((x, z));
                var escaped = false;
                while (open.Count > 0 && seen.Count <= HopCells)
                {
                    if (Busy()) yield return false;
                    // A linear scan over the open list stands in for a heap, since it holds at
                    // most a few dozen cells.
                    var pick = 0;
                    for (var i = 1; i < open.Count; i++)
                        if (open[i].Priority < open[pick].Priority)
                            pick = i;
                    var node = open[pick];
                    open.RemoveAt(pick);
                    if (_absorbed.ContainsKey((node.X, node.Z)))
                    {
                        _reached = true;
                        yield break;
                    }

                    // A drop below the highest level crossed leaves the hollow.
                    if (node.Priority < level - Flat)
                    {
                        x = node.X;
                        z = node.Z;
                        escaped = true;
                        break;
                    }

                    if (node.Priority > level) level = node.Priority;
                    foreach (var side in Sides)
                    {
                        var nx = node.X + side.Item1;
                        var nz = node.Z + side.Item2;
                        if (seen.Contains((nx, nz)) || Far(nx, nz)) continue;
                        var ground = Sample(nx, nz);
                        // Unknown and solid ground are not crossed
                        if (!ground.Known || ground.Solid) continue;
                        var passage = Barrier(node.X, node.Z, nx, nz);
                        if (passage == float.MaxValue) continue;
                        seen.Add((nx, nz));
                        open.Add(new Node
                        {
                            Priority = Math.Max(ground.Ground, passage),
                            X = nx,
                            Z = nz
                        });
                    }
                }

                // A hollow with no way out does not reach the basin.
                if (!escaped) yield break;
            }
        }

        // The cells the level wets: absorbed before the given index, not yet
        // wet, and connected to the start across edges below the level.
        private List<(int, int)> Component(float level, int maxIndex)
        {
            var found = new List<(int, int)>();
            var start = (_flow.X, _flow.Z);
            if (!Wet(start, level, maxIndex)) return found;
            var seen = new HashSet<(int, int)> { start };
            found.Add(start);
            for (var i = 0; i < found.Count; i++)
            {
                var (x, z) = found[i];
                foreach (var side in Sides)
                {
                    var next = (x + side.Item1, z + side.Item2);
                    if (seen.Contains(next) || !Wet(next, level, maxIndex)) continue;
                    if (level <= Barrier(x, z, next.Item1, next.Item2)) continue;
                    seen.Add(next);
                    found.Add(next);
                }
            }

            _taken += found.Count / 16;
            return found;
        }

        /// <summary>
        /// A cell counts when it was absorbed before maxIndex, is not in an earlier lake, and lies
        /// under the level with clearance below its roof.
        /// </summary>
        private bool Wet(( int X, int Z) cell, float level, int maxIndex)
        {
            if (!_absorbed.TryGetValue(cell, out var index) || index >= maxIndex)
                return false;
            if (_wet.Contains(cell)) return false;
            if (!_samples.TryGetValue(cell, out var sample)) return false;
            return sample.Ground < level && sample.Ceiling >= level + Clearance;
        }

        // No lake formed, so the water spreads as a shallow puddle around the
        // spring, nearest cells first.
        private void MakePuddle()
        {
            Puddle = true;
            // The puddle stands just above the spring, never above the highest level allowed.
            var level = Math.Min(_sourceHeight + PuddleAbove, _maxLevel);
            Level = level;
            // Cells are taken nearest to the spring first. Only cells that qualify spread further,
            // except the start cell, which always seeds the spread.
            var queue = new List<(float, int, int)> { (0f, _startX, _startZ) };
            var seen = new HashSet<(int, int)> { (_startX, _startZ) };
            var seed = true;
            while (queue.Count > 0 && Cells.Count < Cap)
            {
                var nearest = 0;
                for (var i = 1; i < queue.Count; i++)
                    if (queue[i].Item1 < queue[nearest].Item1)
                        nearest = i;
                var (distance, x, z) = queue[nearest];
                queue.RemoveAt(nearest);
                if (PuddleCell(x, z, level))
                {
                    Cells.Add((x, z));
                    CellLevels.Add(level);
                    CellLakes.Add(0);
                }
                else if (!seed) continue;

                seed = false;
                foreach (var side in Sides)
                {
                    var nx = x + side.Item1;
                    var nz = z + side.Item2;
                    var dx = nx - _sourceX;
                    var dz = nz - _sourceZ;
                    var d = dx * dx + dz * dz;
                    // Beyond PuddleRadius from the spring's position, cells are not considered.
                    if (d > PuddleRadius * PuddleRadius) continue;
                    if (seen.Contains((nx, nz)) || !Sample(nx, nz).Known) continue;
                    if (level <= Barrier(x, z, nx, nz)) continue;
                    seen.Add((nx, nz));
                    queue.Add((d, nx, nz));
                }
            }
        }

        /// <summary>
        /// A puddle cell is open ground from PuddleBelow under the spring up to the level, with
        /// clearance beneath its roof and not below the sea. Only cached samples are read.
        /// </summary>
        private bool PuddleCell(int x, int z, float level)
        {
            if (!_samples.TryGetValue((x, z), out var sample)) return false;
            if (!sample.Known || sample.Solid) return false;
            return sample.Ground >= _sourceHeight - PuddleBelow &&
                   sample.Ground < level && sample.Ceiling >= level + Clearance &&
                   sample.Ground >= _sea;
        }

        /// <summary>
        /// Appends the node and sifts it up while it beats its parent.
        /// </summary>
        private void Push(float priority, int x, int z, bool sealedEdge)
        {
            var node = new Node
            {
                Priority = priority,
                Order = _order++,
                X = x,
                Z = z,
                Sealed = sealedEdge
            };
            _heap.Add(node);
            var at = _heap.Count - 1;
            while (at > 0)
            {
                var parent = (at - 1) / 2;
                if (!Less(_heap[at], _heap[parent])) break;
                (_heap[at], _heap[parent]) = (_heap[parent], _heap[at]);
                at = parent;
            }
        }

        /// <summary>
        /// Moves the last node to the root and sifts it down; the heap must not be empty.
        /// </summary>
        private Node Pop()
        {
            var top = _heap[0];
            var last = _heap.Count - 1;
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);
            var at = 0;
            while (true)
            {
                var child = at * 2 + 1;
                var sibling = child + 1;
                var best = at;
                if (child < _heap.Count && Less(_heap[child], _heap[best])) best = child;
                if (sibling < _heap.Count && Less(_heap[sibling], _heap[best])) best = sibling;
                if (best == at) break;
                (_heap[at], _heap[best]) = (_heap[best], _heap[at]);
                at = best;
            }

            return top;
        }

        /// <summary>
        /// Orders by priority, then by insertion order, so equal heights pop first-in, first-out
        /// and the flood runs the same way every time.
        /// </summary>
        private static bool Less(Node a, Node b)
        {
            if (a.Priority != b.Priority) return a.Priority < b.Priority;
            return a.Order < b.Order;
        }
    }
}
