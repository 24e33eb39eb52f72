using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Jotunn.Managers;
using CysaRa.Patches;

namespace CysaRa.Content
{
    /// <summary>
    /// Helps place crops. While the placement ghost is a plant that does not
    /// attach to anything, rings on the ground show where it and the plants
    /// around it grow: green where the spot takes, red where it does not, and
    /// white for the neighbours that are not in the way. The ghost can snap to
    /// the nearest spot where it grows and be nudged from there in steps, a
    /// placement the game would allow but the crop would not grow from can be
    /// refused, and a label under the crosshair says why a spot is refused.
    ///
    /// When the planting area is larger than one plant, the other points of
    /// the layout are shown too, each judged by the same rules as the centre.
    /// </summary>
    internal static class PlantingGuide
    {
        internal static PlayerOption<bool> Show;
        internal static PlayerOption<bool> Snap;
        internal static PlayerOption<bool> Restrict;
        internal static PlayerOption<float> Step;

        private const string ShowKey = "1 - Quality of Life/Planting guide";
        private const string SnapKey = "1 - Quality of Life/Planting snap";
        private const string RestrictKey = "1 - Quality of Life/Planting restriction";

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

        // The game's own method for colouring the ghost, called whenever the
        // status is changed here.
        private static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly object[] ValidArgs = { true };
        private static readonly object[] InvalidArgs = { false };

        internal static bool ShowOn
        {
            get { return Show != null && Show.Value && !StepAside.IsAside(ShowKey); }
        }

        internal static bool SnapOn
        {
            get { return Snap != null && Snap.Value && !StepAside.IsAside(SnapKey); }
        }

        internal static bool RestrictOn
        {
            get { return Restrict != null && Restrict.Value && !StepAside.IsAside(RestrictKey); }
        }

        private static bool AnyOn
        {
            get { return ShowOn || SnapOn || RestrictOn; }
        }

        private static float StepSize
        {
            get { return Step != null ? Mathf.Clamp(Step.Value, 0.01f, 0.5f) : 0.1f; }
        }

        private const int MostNear = 512;

        private const int MostNeighbours = 96;

        private const int MostCandidates = 640;

        // The nearest candidates are judged in full in turn, up to this many,
        // until one takes.
        private const int MostTries = 12;

        private const int MostMarks = 8;

        // How far round a spot the other plants are read.
        private const float OtherRadius = 3.5f;

        // Extra gap left between two plants.
        private const float Clearance = 0.03f;

        private const float PatternStep = 0.2f;

        private static int _spaceMask;
        private static int _roofMask;
        private static readonly Collider[] Near = new Collider[MostNear];
        private static readonly Vector3[] NearMin = new Vector3[MostNear];
        private static readonly Vector3[] NearMax = new Vector3[MostNear];
        private static readonly bool[] NearBlocks = new bool[MostNear];
        private static readonly bool[] NearExact = new bool[MostNear];
        private static int _nearCount;

        private static readonly Plant[] Neighbours = new Plant[MostNeighbours];
        private static readonly Vector3[] NeighbourAt = new Vector3[MostNeighbours];
        private static readonly float[] NeighbourBody = new float[MostNeighbours];
        private static readonly bool[] NeighbourHealthy = new bool[MostNeighbours];
        private static int _neighbourCount;
        private static Vector3 _scanAt;
        private static float _scanRadius;
        private static float _scanTime = -100f;

        private static readonly Collider[] Hits = new Collider[128];

        private static readonly float[] CandX = new float[MostCandidates];
        private static readonly float[] CandZ = new float[MostCandidates];
        private static readonly float[] CandD = new float[MostCandidates];
        private static readonly bool[] CandOk = new bool[MostCandidates];

        private static readonly float[] PatternX = new float[MostCandidates];
        private static readonly float[] PatternZ = new float[MostCandidates];
        private static int _patternCount;
        private static float _patternReach = -1f;

        private static GameObject _bodyOf;
        private static float _body = 0.2f;

        private static Piece _solvedPiece;
        private static Vector3 _solvedRaw;
        private static Vector3 _solvedOffset;
        private static Vector3 _base;
        private static bool _baseFound;
        private static Vector3 _offset;
        private static Vector3 _anchor;
        private static float _solvedTime = -100f;

        private static Piece _judgedPiece;
        private static Vector3 _judgedAt;
        private static float _judgedTime = -100f;
        private static Why _why;
        private static Collider _blocker;
        private static Plant _stunted;
        private static readonly Vector3[] MarkAt = new Vector3[MostMarks];
        private static readonly Collider[] MarkOf = new Collider[MostMarks];
        private static int _marks;

        // What the bed around the crosshair would be, which only changes when
        // the crosshair, the direction it is held in or the grid size does.
        private static int _layoutSize = -1;
        private static Vector3 _layoutFrom;
        private static Vector3 _layoutAlong;
        private static float _layoutTime = -100f;
        private const int MostLayout = 99;
        private static readonly Vector3[] LayoutAt = new Vector3[MostLayout];
        private static readonly bool[] LayoutGood = new bool[MostLayout];
        private static int _layoutCount;

        private static GameObject _root;
        private static readonly List<Ring> Rings = new List<Ring>();
        private const int Segments = 40;
        private static int _ringsUsed;
        private static readonly Vector3[] Points = new Vector3[Segments];

        private static readonly Color Good = new Color(0.35f, 1f, 0.4f, 0.95f);
        private static readonly Color Bad = new Color(1f, 0.3f, 0.22f, 0.95f);
        private static readonly Color Calm = new Color(1f, 1f, 1f, 0.45f);

        private const float Refresh = 0.75f;
        // Farthest a nudge may move the ghost from the searched spot.
        private const float MostNudge = 1f;
        // How far the searched spot may drift from where the nudging started
        // before the nudge is dropped.
        private const float LetGo = 1.25f;
        // How far above the ground the rings are drawn.
        private const float Lift = 0.06f;
        private static bool _shown;
        private static GameObject _label;
        private static Text _text;
        private static Why _labelWhy;
        private static UnityEngine.Object _labelOf;
        private static Why _refusedWhy;
        private static Collider _refusedBlocker;
        private static Plant _refusedStunted;
        private static bool _refused;

        // Set only around the guide's own read of the wheel, so that read is
        // not swallowed.
        private static bool _reading;

        // Whether this frame's wheel is taken for nudging rather than left to
        // the game.
        private static bool _nudging;
        private static float _wheel;
        private static int _keysFrame = -1;

        private static bool _hinted;
        private static Piece _cropPiece;
        private static bool _cropOfPiece;

        private static bool Active(Player player, out GameObject ghost, out Plant plant, out Piece piece)
        {
            ghost = null;
            plant = null;
            piece = null;
            if (player == null || player != Player.m_localPlayer || Ghost == null || Status == null
                || player.IsDead() || !player.InPlaceMode() || Plans.Active || Hud.IsPieceSelectionVisible())
            {
                return false;
            }
            ghost = Ghost(player);
            if (ghost == null || !ghost.activeSelf)
            {
                return false;
            }
            plant = ghost.GetComponent<Plant>();
            piece = ghost.GetComponent<Piece>();
            return plant != null && piece != null && plant.m_attachDistance <= 0f && !Planting.Aside;
        }

        /// <summary>
        /// Snaps the ghost to the nearest spot where the plant grows, plus any
        /// nudge, and sets the placement status for the ground it lands on.
        /// </summary>
        internal static void Move(Player player)
        {
            if (!SnapOn)
            {
                _offset = Vector3.zero;
                return;
            }
            GameObject ghost;
            Plant plant;
            Piece piece;
            if (!Active(player, out ghost, out plant, out piece))
            {
                return;
            }
            if (SignSnapPoints.Held || TargetSnapPoints.Held)
            {
                return;
            }

            Player.PlacementStatus was = Status(player);
            if (was == Player.PlacementStatus.NoRayHits)
            {
                return;
            }
            Vector3 raw = ghost.transform.position;

            if (piece != _solvedPiece)
            {
                _offset = Vector3.zero;
            }
            // A ghost resting in one place is searched for again only once the
            // refresh time has passed or the nudge has changed.
            bool keep = piece == _solvedPiece && (raw - _solvedRaw).sqrMagnitude < 0.0004f
                && (_offset - _solvedOffset).sqrMagnitude < 0.000001f
                && Time.time - _solvedTime < Refresh;
            if (!keep)
            {
                Solve(ghost, plant, piece, raw);
            }

            Vector3 wanted = _base;
            if (_offset.sqrMagnitude > 0.000001f)
            {
                // The nudge is dropped once the searched spot has moved on.
                if ((_base - _anchor).sqrMagnitude > LetGo * LetGo)
                {
                    _offset = Vector3.zero;
                }
                else
                {
                    wanted = _base + _offset;
                    wanted.y = Planting.Ground(wanted, _base.y);
                }
            }

            if ((wanted - raw).sqrMagnitude < 0.000001f)
            {
                return;
            }

            ghost.transform.position = wanted;
            // The ground it lands on is judged by the game's own rules - the
            // prefab's restrictions, a ward and a no-build zone.
            Player.PlacementStatus now = StatusFor(Placeable(piece, wanted), was);
            if (now != was)
            {
                Status(player) = now;
                SetValid?.Invoke(player, now == Player.PlacementStatus.Valid ? ValidArgs : InvalidArgs);
            }
        }

        // What refusing the spot looks like to the game.
        private static Player.PlacementStatus StatusFor(Why why, Player.PlacementStatus was)
        {
            switch (why)
            {
                case Why.Ward:
                    return Player.PlacementStatus.PrivateZone;
                case Why.NoBuild:
                    return Player.PlacementStatus.NoBuildZone;
                case Why.Tilled:
                    return Player.PlacementStatus.NeedCultivated;
                case Why.Dirt:
                    return Player.PlacementStatus.NeedDirt;
                case Why.Biome:
                    return Player.PlacementStatus.WrongBiome;
            }
            // A status that was set for an earlier spot is cleared once this
            // one takes.
            if (was == Player.PlacementStatus.NeedCultivated || was == Player.PlacementStatus.NeedDirt
                || was == Player.PlacementStatus.WrongBiome || was == Player.PlacementStatus.PrivateZone
                || was == Player.PlacementStatus.NoBuildZone || was == Player.PlacementStatus.MoreSpace
                || was == Player.PlacementStatus.Invalid)
            {
                return Player.PlacementStatus.Valid;
            }
            return was;
        }

        private static void Solve(GameObject ghost, Plant plant, Piece piece, Vector3 raw)
        {
            _solvedPiece = piece;
            _solvedRaw = raw;
            _solvedOffset = _offset;
            _solvedTime = Time.time;
            float reach = Reach(plant);
            Scan(raw, reach + plant.m_growRadius + OtherRadius + 0.5f);
            BodyOf(ghost);

            // Where the ghost already is takes, so it stays there.
            Vector3 spot = raw;
            if (Judge(plant, piece, ghost.transform, ref spot, false) == Why.None)
            {
                _base = raw;
                _baseFound = true;
                return;
            }
            Vector3 found;
            _baseFound = Search(ghost, plant, piece, raw, reach, out found);
            _base = _baseFound ? found : raw;
        }

        // How far round the aimed spot the search looks: half again the
        // plant's own radius, kept between two metres and the scan's reach.
        private static float Reach(Plant plant)
        {
            return Mathf.Clamp(plant.m_growRadius * 1.5f, 2f, OtherRadius);
        }

        /// <summary>
        /// Looks for the nearest spot round the aimed one where the plant
        /// grows: candidates are checked quickly first, and the nearest of
        /// them are then judged in full in turn.
        /// </summary>
        private static bool Search(GameObject ghost, Plant plant, Piece piece, Vector3 raw, float reach, out Vector3 found)
        {
            found = raw;

            int count = 0;
            Vector3 axis;
            float spacing;
            if (WorldGrid.RowsAt(raw, out axis, out spacing))
            {
                count = Lattice(raw, axis, spacing, reach);
            }
            else if (WorldGrid.On)
            {
                count = Lattice(raw, Vector3.forward, WorldGrid.SizeFor(true), reach);
            }
            else
            {
                if (_patternReach != reach)
                {
                    _patternReach = reach;
                    _patternCount = PlantSpotMath.Pattern(reach, PatternStep, PatternX, PatternZ);
                }
                for (int i = 0; i < _patternCount && count < MostCandidates; i++)
                {
                    Add(ref count, raw.x + PatternX[i], raw.z + PatternZ[i]);
                }
                count = Packed(plant, raw, reach, count);
            }

            // Nearest first.
            float reachSq = reach * reach;
            for (int i = 0; i < count; i++)
            {
                float dx = CandX[i] - raw.x;
                float dz = CandZ[i] - raw.z;
                CandD[i] = dx * dx + dz * dz;
                CandOk[i] = CandD[i] <= reachSq + 0.0001f && Clear(plant, CandX[i], raw.y, CandZ[i]);
            }

            // The nearest points left are judged in turn, up to the limit,
            // until one turns out to take.
            for (int tries = 0; tries < MostTries; tries++)
            {
                int best = -1;
                float dist = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    if (CandOk[i] && CandD[i] < dist)
                    {
                        dist = CandD[i];
                        best = i;
                    }
                }
                if (best < 0)
                {
                    return false;
                }
                CandOk[best] = false;

                Vector3 spot = new Vector3(CandX[best], raw.y, CandZ[best]);
                spot.y = Planting.Ground(spot, raw.y);
                // A spot much higher or lower than the aim is left out.
                if (Mathf.Abs(spot.y - raw.y) > 1.5f)
                {
                    continue;
                }
                if (Placeable(piece, spot) != Why.None)
                {
                    continue;
                }
                if (Judge(plant, piece, ghost.transform, ref spot, false) != Why.None)
                {
                    continue;
                }
                found = spot;
                return true;
            }
            return false;
        }

        private static void Add(ref int count, float x, float z)
        {
            if (count >= MostCandidates)
            {
                return;
            }
            CandX[count] = x;
            CandZ[count] = z;
            count++;
        }

        /// <summary>
        /// Candidates on a square grid along <paramref name="axis"/>, with the
        /// given spacing, out to <paramref name="reach"/> from the aimed spot.
        /// </summary>
        private static int Lattice(Vector3 raw, Vector3 axis, float spacing, float reach)
        {
            axis.y = 0f;
            axis = axis.sqrMagnitude < 0.0001f ? Vector3.forward : axis.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, axis).normalized;
            spacing = Mathf.Max(0.1f, spacing);
            int range = Mathf.Min(MostTries, Mathf.FloorToInt(reach / spacing + 0.001f));

            int count = 0;
            for (int along = -range; along <= range; along++)
            {
                for (int across = -range; across <= range; across++)
                {
                    Vector3 spot = raw + axis * (along * spacing) + side * (across * spacing);
                    Add(ref count, spot.x, spot.z);
                }
            }
            return count;
        }

        /// <summary>
        /// Candidates next to the plants nearby: the nearest point just clear
        /// of each, and the points where the clear circles of two of them
        /// cross.
        /// </summary>
        private static int Packed(Plant plant, Vector3 raw, float reach, int count)
        {
            float mine = plant.m_growRadius;
            float limit = reach + mine + OtherRadius;

            for (int i = 0, shown = 0; i < _neighbourCount && shown < 16; i++)
            {
                if (Neighbours[i] == null || !NeighbourHealthy[i])
                {
                    continue;
                }
                Vector3 far = NeighbourAt[i];
                float dx = far.x - raw.x;
                float dz = far.z - raw.z;
                if (dx * dx + dz * dz > limit * limit)
                {
                    continue;
                }
                shown++;
                float near = PlantSpotMath.Apart(mine, _body, Neighbours[i].m_growRadius, NeighbourBody[i]) + Clearance;
                float px, pz;
                PlantSpotMath.Nearest(far.x, far.z, near, raw.x, raw.z, out px, out pz);
                Add(ref count, px, pz);
                // And a little further out from the same plant.
                PlantSpotMath.Nearest(far.x, far.z, near + 0.1f, raw.x, raw.z, out px, out pz);
                Add(ref count, px, pz);
            }

            for (int i = 0; i < _neighbourCount; i++)
            {
                if (Neighbours[i] == null || !NeighbourHealthy[i])
                {
                    continue;
                }
                float ri = PlantSpotMath.Apart(mine, _body, Neighbours[i].m_growRadius, NeighbourBody[i]) + Clearance;
                for (int j = i + 1; j < _neighbourCount; j++)
                {
                    if (Neighbours[j] == null || !NeighbourHealthy[j])
                    {
                        continue;
                    }
                    if (count >= MostCandidates - 2)
                    {
                        return count;
                    }
                    float rj = PlantSpotMath.Apart(mine, _body, Neighbours[j].m_growRadius, NeighbourBody[j]) + Clearance;
                    float x0, z0, x1, z1;
                    if (PlantSpotMath.Cross(NeighbourAt[i].x, NeighbourAt[i].z, ri, NeighbourAt[j].x, NeighbourAt[j].z, rj, out x0, out z0, out x1, out z1) == 2)
                    {
                        Add(ref count, x0, z0);
                        Add(ref count, x1, z1);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// A quick check of a candidate against the scanned colliders and
        /// plants, before it is judged in full.
        /// </summary>
        private static bool Clear(Plant plant, float x, float y, float z)
        {
            Vector3 at = new Vector3(x, y, z);

            float mine = plant.m_growRadius;
            float minineSq = mine * mine;
            for (int i = 0; i < _nearCount; i++)
            {
                if (!NearBlocks[i])
                {
                    continue;
                }
                Vector3 min = NearMin[i];
                Vector3 max = NearMax[i];
                Vector3 closest = new Vector3(
                    Mathf.Clamp(x, min.x, max.x),
                    Mathf.Clamp(y, min.y, max.y),
                    Mathf.Clamp(z, min.z, max.z));
                if ((closest - at).sqrMagnitude >= minineSq)
                {
                    continue;
                }
                Collider hit = Near[i];
                if (hit == null)
                {
                    continue;
                }
                if (!NearExact[i])
                {
                    return false;
                }
                if ((hit.ClosestPoint(at) - at).sqrMagnitude < minineSq)
                {
                    return false;
                }
            }

            for (int i = 0; i < _neighbourCount; i++)
            {
                if (Neighbours[i] == null || !NeighbourHealthy[i])
                {
                    continue;
                }
                float reach = Neighbours[i].m_growRadius + _body;
                float dx = NeighbourAt[i].x - x;
                float dz = NeighbourAt[i].z - z;
                if (dx * dx + dz * dz < reach * reach)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Scan(Vector3 centre, float radius)
        {
            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            // Read again only when the spot has moved half a metre, the radius
            // has grown or the refresh time has passed.
            if (Time.time - _scanTime < Refresh)
            {
                if ((centre - _scanAt).sqrMagnitude < 0.25f && radius <= _scanRadius + 0.001f)
                {
                    return;
                }
            }
            _scanAt = centre;
            _scanTime = Time.time;
            _scanRadius = radius;

            _nearCount = Physics.OverlapSphereNonAlloc(centre, radius, Near, _spaceMask);

            _neighbourCount = 0;
            GameObject ghostObject = Player.m_localPlayer != null && Ghost != null ? Ghost(Player.m_localPlayer) : null;
            Transform ghostRoot = ghostObject != null ? ghostObject.transform : null;

            for (int i = 0; i < _nearCount; i++)
            {
                Collider hit = Near[i];
                NearBlocks[i] = false;
                if (hit == null)
                {
                    continue;
                }

                // The ghost's own colliders are not in the way.
                if (ghostRoot != null && hit.transform.IsChildOf(ghostRoot))
                {
                    continue;
                }

                Bounds b = hit.bounds;
                NearMin[i] = b.min;
                NearMax[i] = b.max;
                NearExact[i] = hit is BoxCollider || hit is SphereCollider || hit is CapsuleCollider
                    || (hit is MeshCollider && ((MeshCollider)hit).convex);

                // Anything that is not a plant takes up room, and so does a
                // healthy plant.
                Plant plant = hit.GetComponent<Plant>();
                NearBlocks[i] = plant == null || plant.GetStatus() == Plant.Status.Healthy;

                Plant owner = plant != null ? plant : hit.GetComponentInParent<Plant>();
                if (owner == null || owner.m_attachDistance > 0f)
                {
                    continue;
                }
                int found = -1;
                for (int n = 0; n < _neighbourCount; n++)
                {
                    if (Neighbours[n] == owner) { found = n; break; }
                }
                if (found < 0)
                {
                    if (_neighbourCount >= MostNeighbours)
                    {
                        continue;
                    }
                    found = _neighbourCount++;
                    Neighbours[found] = owner;
                    NeighbourAt[found] = owner.transform.position;
                    NeighbourBody[found] = 0.05f;
                    NeighbourHealthy[found] = owner.GetStatus() == Plant.Status.Healthy;
                }

                Vector3 at = NeighbourAt[found];
                float reachX = Mathf.Max(Mathf.Abs(b.max.x - at.x), Mathf.Abs(b.min.x - at.x));
                float reachZ = Mathf.Max(Mathf.Abs(b.max.z - at.z), Mathf.Abs(b.min.z - at.z));
                NeighbourBody[found] = Mathf.Clamp(Mathf.Max(NeighbourBody[found], Mathf.Max(reachX, reachZ)), 0.05f, 0.6f);
            }
        }

        /// <summary>
        /// How far apart two plants of this kind are laid: their growing
        /// widths plus the gap left between them.
        /// </summary>
        internal static float SpacingFor(GameObject ghost, Plant plant)
        {
            if (ghost == null || plant == null)
            {
                return 0f;
            }
            BodyOf(ghost);
            return PlantSpotMath.Apart(plant.m_growRadius, _body, plant.m_growRadius, _body) + Clearance + 0.02f;
        }

        private static void BodyOf(GameObject ghost)
        {
            if (ghost == _bodyOf)
            {
                return;
            }
            _bodyOf = ghost;
            _body = 0.2f;

            float reach = 0f;
            Vector3 at = ghost.transform.position;
            Collider[] parts = ghost.GetComponentsInChildren<Collider>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null || !parts[i].enabled)
                {
                    continue;
                }
                Bounds b = parts[i].bounds;
                float dx = Mathf.Max(Mathf.Abs(b.max.x - at.x), Mathf.Abs(b.min.x - at.x));
                float dz = Mathf.Max(Mathf.Abs(b.max.z - at.z), Mathf.Abs(b.min.z - at.z));
                reach = Mathf.Max(reach, Mathf.Max(dx, dz));
            }
            if (reach > 0.01f)
            {
                _body = Mathf.Clamp(reach, 0.05f, 0.6f);
            }
        }

        /// <summary>
        /// The game's own placement rules at a spot: wards, no-build zones,
        /// and the piece's ground and biome restrictions.
        /// </summary>
        private static Why Placeable(Piece piece, Vector3 spot)
        {
            if (!PrivateArea.CheckAccess(spot, 0f, false, false))
            {
                return Why.Ward;
            }
            if (Location.IsInsideNoBuildLocation(spot))
            {
                return Why.NoBuild;
            }
            // On a seed bed the ground rules do not apply.
            float shelf;
            Transform owner;
            if (SeedBed.Under(spot, out shelf, out owner))
            {
                return Why.None;
            }
            Heightmap map = Heightmap.FindHeightmap(spot);
            if (piece.m_cultivatedGroundOnly && (map == null || !map.IsCultivated(spot)))
            {
                return Why.Tilled;
            }
            if (piece.m_vegetationGroundOnly)
            {
                bool bare = map == null;
                if (!bare)
                {
                    Heightmap.Biome biome = map.GetBiome(spot, 0.02f, false);
                    float mask = map.GetVegetationMask(spot);
                    bare = biome == Heightmap.Biome.AshLands ? mask > 0.1f : mask < 0.25f;
                }
                if (bare)
                {
                    return Why.Dirt;
                }
            }
            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(spot) & piece.m_onlyInBiome) == 0)
            {
                return Why.Biome;
            }
            return Why.None;
        }

        /// <summary>
        /// Whether the plant grows at a spot, and if not, why.
        /// <paramref name="collect"/> keeps going past the first obstruction,
        /// so every piece in the way is marked.
        /// </summary>
        private static Why Judge(Plant plant, Piece piece, Transform ghost, ref Vector3 spot, bool collect)
        {
            _blocker = null;
            _stunted = null;
            if (collect)
            {
                _marks = 0;
            }

            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }
            Transform bed;
            float under;
            if (SeedBed.Under(spot, out under, out bed))
            {
                spot.y = under;
            }
            else
            {
                bed = null;
                Heightmap map = Heightmap.FindHeightmap(spot);
                if (map != null)
                {
                    Heightmap.Biome biome = map.GetBiome(spot, 0.02f, false);
                    if (!CropPatches.GrowsIn(plant, biome))
                    {
                        return Why.Biome;
                    }
                    if (plant.m_needCultivatedGround && !map.IsCultivated(spot))
                    {
                        return Why.Tilled;
                    }
                    if (!CropPatches.TakesHeat(plant) && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(spot))
                    {
                        return Why.Hot;
                    }
                    if (!CropPatches.TakesCold(plant) && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)
                        && !ShieldGenerator.IsInsideShield(spot))
                    {
                        return Why.Cold;
                    }
                }
                // Anything overhead keeps the plant out of the sun.
                if (Physics.Raycast(spot, Vector3.up, 100f, _roofMask))
                {
                    return Why.Roof;
                }
            }

            Why space = Space(plant, spot, bed, ghost, collect);
            if (space != Why.None)
            {
                return space;
            }

            for (int i = 0; i < _neighbourCount; i++)
            {
                Plant neighbour = Neighbours[i];
                if (neighbour == null || !NeighbourHealthy[i])
                {
                    continue;
                }
                if (ghost != null && neighbour.transform.IsChildOf(ghost))
                {
                    continue;
                }
                float reach = neighbour.m_growRadius + _body;
                float dx = NeighbourAt[i].x - spot.x;
                float dz = NeighbourAt[i].z - spot.z;
                if (dx * dx + dz * dz < reach * reach)
                {
                    _stunted = neighbour;
                    return Why.Stunts;
                }
            }

            if (PlantedPickables.Blocks(plant, spot))
            {
                return Why.Taken;
            }

            return Why.None;
        }

        private static Why Space(Plant plant, Vector3 spot, Transform bed, Transform ghost, bool collect)
        {
            int count = Physics.OverlapSphereNonAlloc(spot, plant.m_growRadius, Hits, _spaceMask);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i];
                if (hit == null)
                {
                    continue;
                }
                if (ghost != null && hit.transform.IsChildOf(ghost))
                {
                    continue;
                }

                // On a seed bed the bed itself is not in the way.
                if (bed != null)
                {
                    if (SeedBed.IsBed(hit.GetComponentInParent<Piece>()))
                    {
                        continue;
                    }
                    Plant growing = hit.GetComponentInParent<Plant>();
                    bool nothing = growing == null || growing.GetStatus() == Plant.Status.Healthy;
                    if (nothing)
                    {
                        if (_blocker == null) { _blocker = hit; }
                        if (!collect)
                        {
                            return Why.Space;
                        }
                        Mark(hit, spot);
                    }
                    continue;
                }

                Plant plantHit = hit.GetComponent<Plant>();
                if (plantHit == null || plantHit.GetStatus() == Plant.Status.Healthy)
                {
                    if (_blocker == null) { _blocker = hit; }
                    if (!collect)
                    {
                        return Why.Space;
                    }
                    Mark(hit, spot);
                }
            }
            if (_blocker != null)
            {
                return Why.Space;
            }

            if (plant.m_growRadiusVines > 0f)
            {
                count = Physics.OverlapSphereNonAlloc(spot, plant.m_growRadiusVines, Hits, _spaceMask);
                for (int i = 0; i < count; i++)
                {
                    Collider hit = Hits[i];
                    if (hit == null)
                    {
                        continue;
                    }
                    if (ghost != null && hit.transform.IsChildOf(ghost))
                    {
                        continue;
                    }
                    if (hit.GetComponentInParent<Vine>() != null)
                    {
                        _blocker = hit;
                        return Why.Space;
                    }
                }
            }

            return Why.None;
        }

        // One mark per object in the way, and none for plants.
        private static void Mark(Collider hit, Vector3 spot)
        {
            if (_marks >= MostMarks || hit.GetComponentInParent<Plant>() != null)
            {
                return;
            }
            Transform item = hit.transform.root;
            for (int i = 0; i < _marks; i++)
            {
                if (MarkOf[i] != null && MarkOf[i].transform.root == item)
                {
                    return;
                }
            }
            Vector3 reach = hit.ClosestPointOnBounds(spot);
            reach.y = spot.y;
            MarkOf[_marks] = hit;
            MarkAt[_marks] = reach;
            _marks++;
        }

        /// <summary>
        /// Whether a plant of this kind grows at a spot.
        /// </summary>
        internal static bool WillGrow(Piece piece, Plant plant, Vector3 spot)
        {
            return Grows(piece, plant, spot) == Why.None;
        }

        /// <summary>
        /// Why a plant of this kind would not grow at a spot, leaving what the
        /// guide found for the ghost as it was.
        /// </summary>
        internal static Why Grows(Piece piece, Plant plant, Vector3 spot)
        {
            if (piece == null || plant == null)
            {
                return Why.None;
            }
            Scan(spot, plant.m_growRadius + OtherRadius + 0.5f);
            GameObject ghostObject = Player.m_localPlayer != null && Ghost != null ? Ghost(Player.m_localPlayer) : null;
            if (ghostObject != null)
            {
                BodyOf(ghostObject);
            }
            Collider blockerOld = _blocker;
            Plant stuntedOld = _stunted;
            Why why = Judge(plant, piece, ghostObject != null ? ghostObject.transform : null, ref spot, false);
            _blocker = blockerOld;
            _stunted = stuntedOld;
            return why;
        }

        internal static void Guard(Player player)
        {
            _refused = false;
            GameObject ghost;
            Plant plant;
            Piece piece;
            if (!AnyOn || !Active(player, out ghost, out plant, out piece))
            {
                Hide();
                return;
            }

            Vector3 raw = ghost.transform.position;
            if (piece != _judgedPiece || (raw - _judgedAt).sqrMagnitude > 0.000001f || Time.time - _judgedTime > Refresh)
            {
                _judgedPiece = piece;
                _judgedAt = raw;
                _judgedTime = Time.time;
                Scan(raw, Reach(plant) + plant.m_growRadius + OtherRadius + 0.5f);
                BodyOf(ghost);
                Vector3 spot = raw;
                _why = Judge(plant, piece, ghost.transform, ref spot, ShowOn);
                if (!ShowOn)
                {
                    _marks = 0;
                }
            }

            Player.PlacementStatus was = Status(player);
            if (RestrictOn && _why != Why.None && was == Player.PlacementStatus.Valid)
            {
                Status(player) = _why == Why.Biome ? Player.PlacementStatus.WrongBiome : Player.PlacementStatus.MoreSpace;
                SetValid?.Invoke(player, InvalidArgs);
                _refused = true;
            }

            _refusedWhy = _why;
            _refusedBlocker = _blocker;
            _refusedStunted = _stunted;

            if (!ShowOn)
            {
                HideRings();
                HideLabel();
                return;
            }
            Draw(player, ghost, plant, piece, raw);
            Label(_why, _blocker, _stunted);
        }

        /// <summary>
        /// After a placement that did not go through, says why - when this
        /// guide refused it, or when the guide is shown and the game refused it
        /// for want of room.
        /// </summary>
        internal static void AfterPlace(Player player, bool placed)
        {
            if (placed || player != Player.m_localPlayer || _refusedWhy == Why.None)
            {
                return;
            }
            if (!_refused && !ShowOn)
            {
                return;
            }
            if (!_refused && Status != null && Status(player) != Player.PlacementStatus.MoreSpace)
            {
                return;
            }
            string said = Say(_refusedWhy, _refusedBlocker, _refusedStunted);
            if (said != null)
            {
                player.Message(MessageHud.MessageType.Center, said);
            }
        }

        /// <summary>The sentence a refusal is said with, or none.</summary>
        private static string Say(Why why, Collider blocker, Plant stunted)
        {
            switch (why)
            {
                case Why.Space:
                    return Loc.T("plant_guide_close", NameOf(blocker));
                case Why.Stunts:
                    return Loc.T("plant_guide_stunts", NameOf(stunted));
                case Why.Biome:
                    return Localize("$piece_plant_wrongbiome");
                case Why.Tilled:
                    return Localize("$piece_plant_notcultivated");
                case Why.Hot:
                    return Localize("$piece_plant_toohot");
                case Why.Cold:
                    return Localize("$piece_plant_toocold");
                case Why.Roof:
                    return Localize("$piece_plant_nosun");
                case Why.Taken:
                    return Loc.T("plant_taken_here");
                case Why.Ward:
                    return Localize("$msg_privatezone");
                case Why.NoBuild:
                    return Localize("$msg_nobuildzone");
                case Why.Dirt:
                    return Localize("$msg_needdirt");
                default:
                    return null;
            }
        }

        private static string Localize(string token)
        {
            // $msg_... and $piece_... arrive with the dollar on; the localizer
            // looks them up exactly as written.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static string NameOf(Component thing)
        {
            if (thing == null)
            {
                return Loc.T("plant_guide_something");
            }
            Piece piece = thing.GetComponentInParent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                return Localize(piece.m_name);
            }
            // A pickable's own hover name is read next, and whether something
            // is a tree or a stone is known from its component.
            Pickable pickable = thing.GetComponentInParent<Pickable>();
            if (pickable != null)
            {
                string hover = pickable.GetHoverName();
                if (!string.IsNullOrEmpty(hover))
                {
                    return Localize(hover);
                }
            }
            if (thing.GetComponentInParent<TreeBase>() != null || thing.GetComponentInParent<TreeLog>() != null)
            {
                return Loc.T("plant_guide_tree");
            }
            if (thing.GetComponentInParent<MineRock>() != null || thing.GetComponentInParent<MineRock5>() != null)
            {
                return Loc.T("plant_guide_rock");
            }
            HoverText hover2 = thing.GetComponentInParent<HoverText>();
            if (hover2 != null && !string.IsNullOrEmpty(hover2.m_text))
            {
                return Localize(hover2.m_text);
            }
            Hoverable hoverable = thing.GetComponentInParent<Hoverable>();
            if (hoverable != null)
            {
                string name = hoverable.GetHoverName();
                if (!string.IsNullOrEmpty(name))
                {
                    return Localize(name);
                }
            }
            // Failing all else, the prefab's name decides whether it reads as a
            // rock or a tree.
            string words = Utils.GetPrefabName(thing.transform.root.gameObject).ToLowerInvariant();
            if (words.Contains("rock") || words.Contains("stone") || words.Contains("boulder"))
            {
                return Loc.T("plant_guide_rock");
            }
            if (words.Contains("tree") || words.Contains("beech") || words.Contains("birch") || words.Contains("oak")
                || words.Contains("pine") || words.Contains("fir") || words.Contains("stub"))
            {
                return Loc.T("plant_guide_tree");
            }
            return Loc.T("plant_guide_something");
        }

        // The direction the layout runs, which the nudge steps along.
        private static Vector3 NudgeAhead(Player player)
        {
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            Plant plant = ghost != null ? ghost.GetComponent<Plant>() : null;
            Planting.Layout layout = Planting.LayoutFor(player, ghost, plant, 1, 1);
            Vector3 along = layout != null ? layout.Along : Quaternion.Euler(0f, Planting.GridTurn, 0f) * (player.GetLookYaw() * Vector3.forward);
            along.y = 0f;
            return along.sqrMagnitude < 0.0001f ? Vector3.forward : along.normalized;
        }

        private static bool Holding()
        {
            // The same key that sizes a hoe area; either Alt counts for Alt.
            KeyCode key = HoeSize.Key != null ? HoeSize.Key.Value.MainKey : KeyCode.None;
            if (key == KeyCode.None)
            {
                return false;
            }
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
            {
                return CysaRa.Keys.Held(KeyCode.LeftAlt) || CysaRa.Keys.Held(KeyCode.RightAlt);
            }
            return CysaRa.Keys.Held(key);
        }

        private static string HoldName()
        {
            string name = Guide.KeyText(HoeSize.Key);
            return name ?? "Left Alt";
        }

        internal static void Keys(Player player, bool takeInput)
        {
            _nudging = false;
            _keysFrame = Time.frameCount;
            if (!takeInput || !SnapOn || player == null || player != Player.m_localPlayer
                || player.IsDead() || !player.InPlaceMode() || Ui.Busy() || Hud.IsPieceSelectionVisible() || KeyActions.Typing() || CraftSearch.Typing || Plans.Active)
            {
                _wheel = 0f;
                return;
            }

            // Only a crop that does not attach to anything is nudged; worked
            // out once per selected piece.
            Piece selected = player.GetSelectedPiece();
            if (selected != _cropPiece)
            {
                _cropPiece = selected;
                Plant cropPlant = selected != null ? selected.GetComponent<Plant>() : null;
                _cropOfPiece = cropPlant != null && cropPlant.m_attachDistance <= 0f;
            }
            if (!_cropOfPiece)
            {
                _wheel = 0f;
                return;
            }
            if (!_hinted)
            {
                _hinted = true;
                if (Guide.MarkShown("planting_snap"))
                {
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("plant_guide_hint", HoldName(), StepSize.ToString("0.##", CultureInfo.InvariantCulture)));
                }
            }

            bool along = CysaRa.Keys.Held(KeyCode.LeftShift) || CysaRa.Keys.Held(KeyCode.RightShift);
            bool across = CysaRa.Keys.Held(KeyCode.LeftControl) || CysaRa.Keys.Held(KeyCode.RightControl);

            // With the area key and Shift or Ctrl held, the wheel nudges along
            // or across. Left alone otherwise, so the hotbar still changes
            // slots with the wheel any other time.
            bool holding = Holding();
            if (holding && (along || across))
            {
                _nudging = true;
                _reading = true;
                float reading;
                try { reading = ZInput.GetMouseScrollWheel(); }
                finally { _reading = false; }
                _wheel += reading;
                if (_wheel >= 0.1f || _wheel <= -0.1f)
                {
                    int steps = _wheel > 0f ? 1 : -1;
                    _wheel = 0f;
                    if (along)
                    {
                        Nudge(player, steps, 0);
                    }
                    else
                    {
                        Nudge(player, 0, steps);
                    }
                }
                return;
            }
            _wheel = 0f;

            // With Ctrl alone, the arrow keys nudge.
            if (across && !holding)
            {
                if (CysaRa.Keys.Down(KeyCode.UpArrow))
                {
                    Nudge(player, 1, 0);
                }
                else if (CysaRa.Keys.Down(KeyCode.DownArrow))
                {
                    Nudge(player, -1, 0);
                }
                else if (CysaRa.Keys.Down(KeyCode.RightArrow))
                {
                    Nudge(player, 0, 1);
                }
                else if (CysaRa.Keys.Down(KeyCode.LeftArrow))
                {
                    Nudge(player, 0, -1);
                }
            }
        }

        private static void Nudge(Player player, int ahead, int right)
        {
            Vector3 fwd = NudgeAhead(player);
            Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
            if (_offset.sqrMagnitude < 0.000001f)
            {
                _anchor = _base;
            }
            float step = StepSize;
            Vector3 from = _offset + fwd * (ahead * step) + side * (right * step);
            float ahead2 = PlantSpotMath.Round(from.x, 0.001f);
            float right2 = PlantSpotMath.Round(from.z, 0.001f);
            PlantSpotMath.Limit(ref ahead2, ref right2, MostNudge);
            _offset = new Vector3(ahead2, 0f, right2);
            // Reported along and across the layout rather than east and north.
            float a, b;
            PlantSpotMath.Split(_offset.x, _offset.z, fwd.x, fwd.z, out a, out b);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("plant_guide_nudged", Signed(a), Signed(b)));
        }

        /// <summary>
        /// Offsets under half a centimetre read as zero.
        /// </summary>
        private static string Signed(float value)
        {
            if (Mathf.Abs(value) < 0.005f)
            {
                value = 0f;
            }
            return value.ToString("+0.00;-0.00;0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the wheel away from the game in a frame where it nudges.
        /// </summary>
        internal static void EatWheel(ref float result)
        {
            if (_reading || result == 0f || _keysFrame != Time.frameCount)
            {
                return;
            }
            if (!_nudging)
            {
                return;
            }
            result = 0f;
        }

        private static void Draw(Player player, GameObject ghost, Plant plant, Piece piece, Vector3 at)
        {
            _ringsUsed = 0;
            _shown = true;

            Put(at, plant.m_growRadius, _why == Why.None ? Good : Bad);

            float batter = plant.m_growRadius + OtherRadius;
            for (int i = 0; i < _neighbourCount; i++)
            {
                Plant neighbour = Neighbours[i];
                if (neighbour == null || neighbour.transform.IsChildOf(ghost.transform))
                {
                    continue;
                }
                Vector3 p = NeighbourAt[i];
                float dx = p.x - at.x;
                float dz = p.z - at.z;
                float apart = dx * dx + dz * dz;
                if (apart > batter * batter)
                {
                    continue;
                }
                bool crowded = NeighbourHealthy[i] && (apart < (neighbour.m_growRadius + _body) * (neighbour.m_growRadius + _body)
                    || apart < (plant.m_growRadius + NeighbourBody[i]) * (plant.m_growRadius + NeighbourBody[i]));
                Put(p, neighbour.m_growRadius, crowded ? Bad : Calm);
            }

            for (int i = 0; i < _marks; i++)
            {
                if (MarkOf[i] != null)
                {
                    Put(MarkAt[i], 0.2f, Bad);
                }
            }

            DrawLayout(player, ghost, plant, piece, at);

            // Rings not used this time are hidden.
            for (int i = _ringsUsed; i < Rings.Count; i++)
            {
                if (Rings[i].Line != null && Rings[i].Line.enabled)
                {
                    Rings[i].Line.enabled = false;
                }
            }
        }

        /// <summary>
        /// The other points of the planting layout, coloured by the same
        /// judging the centre uses. Nothing is shown for a single plant.
        ///
        /// The points are worked out again only when the aim, the direction
        /// or the size has changed, or the refresh time has passed.
        /// </summary>
        private static void DrawLayout(Player player, GameObject ghost, Plant plant, Piece piece, Vector3 at)
        {
            int size = AreaSize.Length(AreaSize.Kind.Planting);
            int width = AreaSize.Width(AreaSize.Kind.Planting);
            if (size * width <= 1 || !Planting.Grid(plant) || !AreaSize.Allowed(AreaSize.Kind.Planting))
            {
                _layoutCount = 0;
                return;
            }

            Vector3 along = Quaternion.Euler(0f, Planting.GridTurn, 0f) * (player.GetLookYaw() * Vector3.forward);
            along.y = 0f;

            int grid = size * 100 + width;
            if (grid != _layoutSize || (at - _layoutFrom).sqrMagnitude > 0.0025f
                || Vector3.Angle(along, _layoutAlong) > 1f || Time.time - _layoutTime > Refresh)
            {
                _layoutSize = grid;
                _layoutFrom = at;
                _layoutAlong = along;
                _layoutTime = Time.time;
                _layoutCount = 0;

                Planting.Layout layout = Planting.LayoutFor(player, ghost, plant, size, width);
                if (layout != null)
                {
                    Scan(at, layout.Spacing * Mathf.Max(size, width) * 0.75f + plant.m_growRadius + OtherRadius);

                    // The centre's own findings are kept - judging the cells
                    // must not take them away.
                    Why oldWhy = _why;
                    Collider oldBlocker = _blocker;
                    Plant oldStunted = _stunted;
                    int oldMarks = _marks;
                    for (int i = 0; i < layout.Total && _layoutCount < MostLayout; i++)
                    {
                        if (layout.IsCentre(i))
                        {
                            continue;
                        }
                        Vector3 spot = layout.Spot(i);
                        spot.y = Planting.Ground(spot, spot.y);
                        bool fits = Placeable(piece, spot) == Why.None;
                        if (fits)
                        {
                            fits = Judge(plant, piece, ghost.transform, ref spot, false) == Why.None;
                        }
                        LayoutAt[_layoutCount] = spot;
                        LayoutGood[_layoutCount] = fits;
                        _layoutCount++;
                    }
                    _why = oldWhy;
                    _blocker = oldBlocker;
                    _stunted = oldStunted;
                    _marks = oldMarks;
                }
            }

            for (int i = 0; i < _layoutCount; i++)
            {
                Put(LayoutAt[i], plant.m_growRadius, LayoutGood[i] ? Good : Bad);
            }
        }

        /// <summary>
        /// Draws a ring, re-measuring its points only when its place or size
        /// has changed.
        /// </summary>
        private static void Put(Vector3 centre, float radius, Color tint)
        {
            Ring ring = Take();
            if (ring == null)
            {
                return;
            }
            if (!ring.Line.enabled)
            {
                ring.Line.enabled = true;
            }
            if (ring.Tint != tint)
            {
                ring.Tint = tint;
                ring.Line.startColor = tint;
                ring.Line.endColor = tint;
            }
            if (Mathf.Abs(ring.Radius - radius) < 0.001f)
            {
                Vector3 moved = ring.At - centre;
                if (moved.sqrMagnitude < 0.000001f)
                {
                    return;
                }
            }
            ring.At = centre;
            ring.Radius = radius;

            float under;
            Transform owner;
            bool raised = SeedBed.Under(centre, out under, out owner);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                Vector3 p = new Vector3(centre.x + Mathf.Cos(angle) * radius, centre.y, centre.z + Mathf.Sin(angle) * radius);
                if (raised)
                {
                    // On the seed bed itself, so the line is where its ground is.
                    p.y = under + Lift;
                }
                else
                {
                    // The ground under each point, unless it is far off the
                    // centre's height.
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : centre.y;
                    p.y = (Mathf.Abs(ground - centre.y) < 2f ? ground : centre.y) + Lift;
                }
                Points[i] = p;
            }
            ring.Line.SetPositions(Points);
        }

        /// <summary>
        /// Hands out a ring's renderer: one already made first, and a fresh
        /// one only when there are not enough.
        /// </summary>
        private static Ring Take()
        {
            if (_root == null)
            {
                _root = new GameObject("CysaRa_PlantingGuide");
                Rings.Clear();
            }
            if (_ringsUsed < Rings.Count)
            {
                Ring had = Rings[_ringsUsed];
                if (had.Line == null)
                {
                    // Destroyed elsewhere, so start over.
                    Rings.Clear();
                    _ringsUsed = 0;
                }
                else
                {
                    _ringsUsed++;
                    return had;
                }
            }
            Material material = Material();
            if (material == null)
            {
                return null;
            }

            GameObject lineObject = new GameObject("CysaRa_PlantingRing");
            lineObject.transform.SetParent(_root.transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Segments;
            line.widthMultiplier = 0.035f;
            line.sharedMaterial = material;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;

            Ring made = new Ring { Line = line, Tint = Color.clear };
            Rings.Add(made);
            _ringsUsed = Rings.Count;
            return made;
        }

        // "Sprites/Default" is unlit, so the rings read the same in any light.
        private static Material _material;
        private static bool _materialMissing;
        private static Material Material()
        {
            if (_material != null || _materialMissing)
            {
                return _material;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                _materialMissing = true;
                Plugin.Log.LogWarning("Could not find the line shader, so the planting guide rings are not drawn.");
                return null;
            }
            _material = new Material(shader);
            return _material;
        }

        /// <summary>
        /// Says under the crosshair why a spot is refused. The text is set
        /// again only when the reason or the thing in the way changes.
        /// </summary>
        private static void Label(Why why, Collider blocker, Plant stunted)
        {
            if (why == Why.None || Hud.instance == null || GUIManager.IsHeadless())
            {
                HideLabel();
                return;
            }
            if (_label == null || _text == null)
            {
                GUIManager gui = GUIManager.Instance;
                if (gui == null || Hud.instance.m_rootObject == null)
                {
                    return;
                }
                Vector2 centre = new Vector2(0.5f, 0.5f);
                _label = gui.CreateText("", Hud.instance.m_rootObject.transform,
                    centre, centre, new Vector2(0f, -190f),
                    gui.AveriaSerif, 16, new Color(1f, 0.55f, 0.45f, 1f), true,
                    Color.black, 560f, 30f, false);
                _text = _label != null ? _label.GetComponent<Text>() : null;
                if (_text == null)
                {
                    return;
                }
                _text.alignment = TextAnchor.MiddleCenter;
                _text.raycastTarget = false;
                _labelWhy = Why.None;
                _labelOf = null;
            }
            UnityEngine.Object of = why == Why.Stunts ? (UnityEngine.Object)stunted : blocker;
            if (why != _labelWhy || of != _labelOf)
            {
                _labelWhy = why;
                _labelOf = of;
                _text.text = Say(why, blocker, stunted) ?? "";
            }
            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }
        }

        private static void HideLabel()
        {
            if (_label != null && _label.activeSelf)
            {
                _label.SetActive(false);
            }
        }

        private static void HideRings()
        {
            if (!_shown)
            {
                return;
            }
            _shown = false;
            foreach (Ring ring in Rings)
            {
                if (ring.Line != null && ring.Line.enabled)
                {
                    ring.Line.enabled = false;
                }
            }
        }

        internal static void Hide()
        {
            HideRings();
            HideLabel();
            _refusedWhy = Why.None;
        }

        /// <summary>
        /// Hides everything once there is no plant ghost to guide any more.
        /// </summary>
        internal static void Tidy(Player player)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }
            GameObject ghost;
            Plant plant;
            Piece piece;
            if (!AnyOn || !Active(player, out ghost, out plant, out piece))
            {
                Hide();
            }
        }

        private sealed class Ring
        {
            public LineRenderer Line;
            public Vector3 At;
            public float Radius = -1f;
            public Color Tint;
        }

        // Why a spot will not take the plant.
        internal enum Why
        {
            None,
            Ward,
            NoBuild,
            Tilled,
            Dirt,
            Biome,
            Hot,
            Cold,
            Roof,
            Space,
            Stunts,
            Taken,
        }
    }
}
