/*
 * Builds and checks a multi-spot planting row around the game's own placement ghost for the local
 * player. AfterGhost decides whether a row applies. LayoutFor turns the look direction, the turn
 * added by FollowTurn and any nearby rows or building grid into a centre, two axes and a spacing.
 * ShowGhosts keeps a pool of mesh-only copies of the ghost on the other spots and tests each spot
 * with WhyNot only when the row has moved or a quarter second has passed. Label shows the
 * resulting count, and PlantGrid walks the same spot pattern to spawn saplings paid for out of an
 * inventory. State is static and carries over between calls: the copy pool, the last check, the
 * turn seen and the cached sapling table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using CysaRa.Patches;

namespace CysaRa.Content
{
    // Shows pale copies of the placement ghost on every other spot of a planting row. A spot that
    // will not take a plant stands in red instead, and a label under the ghost counts how many
    // spots fit and says how long the crop takes to grow.
    internal static class Planting
    {
        /// <summary>
        /// a rectangle of spots, Length along the row and Width across it, numbered row by row
        /// along Length; for Length 3, index 4 is lengthwise 1 and acrosswise 1
        /// </summary>
        internal sealed class Layout
        {
            public Vector3 Centre;
            public Vector3 Along;
            public Vector3 Across;
            public float Spacing;
            public int Length;
            public int Width;
            public Quaternion Rotation;

            /// <summary>
            /// both places in this file that build a Layout keep Length and Width at least 1, so
            /// Spot and IsCentre never divide by zero there
            /// </summary>
            public int Total { get { return Length * Width; } }

            /// <summary>
            /// each spot sits Spacing times its column and row, less AreaSize.Centre of that count,
            /// away from Centre along the two axes
            /// </summary>
            public Vector3 Spot(int index)
            {
                int lengthwise = index % Length;
                int acrosswise = index / Length;

                return Centre
                     + Along * (Spacing * (lengthwise - AreaSize.Centre(Length)))
                     + Across * (Spacing * (acrosswise - AreaSize.Centre(Width)));
            }

            /// <summary>
            /// the index whose column and row both equal the centre values; the game's own ghost
            /// already stands there, so ShowGhosts gives it no copy and counts it as fitting
            /// </summary>
            public bool IsCentre(int index)
            {
                return index % Length == AreaSize.Centre(Length) &&
                       index / Length == AreaSize.Centre(Width);
            }
        }

        /// <summary>
        /// AfterGhost checks this for null, so without the field the ghost is taken as missing and
        /// everything is hidden
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        // the game's own, private placement turn
        private static readonly AccessTools.FieldRef<Player, int> Turns =
            SafeAccess.FieldRef<Player, int>("m_placeRotation");

        /// <summary>
        /// degrees per step of the wheel; TurnOf multiplies the step count by it
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> TurnSize =
            SafeAccess.FieldRef<Player, float>("m_placeRotationDegrees");

        internal static PlayerOption<bool> Preview;

        // see StepAside
        private const string AsideKey = "5 - Production/Planting row width";
        /// <summary>
        /// copies are capped here, but spots past the cap are still tested and counted, they just
        /// have no copy to show
        /// </summary>
        private const int MostGhosts = 200;
        /// <summary>
        /// seconds between tests of the spots while the row stands still
        /// </summary>
        private const float RecheckEvery = 0.25f;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// kept in step with GhostRed: entries are added and cleared together, and GhostRed[i] says
        /// whether copy i carries the red tint
        /// </summary>
        private static readonly List<GameObject> Ghosts = new List<GameObject>();
        private static readonly List<bool> GhostRed = new List<bool>();
        /// <summary>
        /// from a grown stage's prefab name to the sapling prefab that grows into it; filled by
        /// SaplingFor
        /// </summary>
        private static readonly Dictionary<string, GameObject> Saplings =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // the last turn seen, to count the next one by; see FollowTurn
        private static Player _turner;
        private static float _turnSeen;

        internal static bool Aside { get { return StepAside.IsAside(AsideKey); } }

        internal static bool PreviewOn
        {
            get { return Preview != null && Preview.Value && !Aside; }
        }
        private static GameObject _root;
        /// <summary>
        /// the ghost the copies were made from; a different ghost makes ShowGhosts destroy the pool
        /// and build it anew
        /// </summary>
        private static GameObject _source;
        // the last check, to know whether the row has moved since
        private static Vector3 _checkedAt;
        private static Quaternion _checkedTurn;
        /// <summary>
        /// the spots that fit and all spots, as of the last test; Label reads them, and a zero
        /// _total leaves the count off
        /// </summary>
        private static int _fit;
        private static int _total;
        /// <summary>
        /// length and width packed as Length * 100 + Width, so 3 by 2 is 302; -1 matches no size,
        /// forcing a first test
        /// </summary>
        private static int _checkedSize = -1;
        /// <summary>
        /// below zero means not yet tested; HideGhosts and Clear set it back so the next showing
        /// tests at once
        /// </summary>
        private static float _checkedTime = -1f;
        private static GameObject _label;
        private static Text _text;
        /// <summary>
        /// the text last written to the label, so it is only set again when it changes
        /// </summary>
        private static string _shown;
        /// <summary>
        /// both masks are built on first use; zero means not built yet
        /// </summary>
        private static int _roofMask;
        private static int _pieceMask;

        // the distance between two spots of a row: the crop's own reach on both sides
        internal static float Spacing(Plant plant)
        {
            if (plant == null)
            {
                return 1f;
            }

            // a grow radius of 0.5 gives 1.05; a radius of 0.2 gives 0.45, which is raised to the
            // floor of 0.6
            return Mathf.Max(plant.m_growRadius * 2f + 0.05f, 0.6f);
        }

        /// <summary>
        /// a crop with no attach distance, one that does not hang on anything, is the kind that
        /// stands as a row
        /// </summary>
        internal static bool Grid(Plant plant)
        {
            return plant != null && plant.m_attachDistance <= 0f;
        }

        // the extra turn the row takes from the placement wheel
        internal static float GridTurn
        {
            get
            {
                return _gridTurn;
            }
        }
        /// <summary>
        /// kept within 0 to 360 by FollowTurn, the only place that changes it
        /// </summary>
        private static float _gridTurn;

        private static float TurnOf(Player player)
        {
            // zero when either field could not be reached, so no turn is ever counted then
            return Turns != null && TurnSize != null ? Turns(player) * TurnSize(player) : 0f;
        }

        private static Piece _turnPiece;
        private static bool _turnCrop;

        // whether the selected piece is a crop that stands as a row; worked out once per piece
        private static bool CropInHand(Player player)
        {
            Piece held = player.GetSelectedPiece();
            // compared by reference, so the Plant lookup runs only when the selected piece
            // changes; no piece counts as no crop
            if (held != _turnPiece)
            {
                _turnPiece = held;
                _turnCrop = held != null && Grid(held.GetComponent<Plant>());
            }
            return _turnCrop;
        }

        private static Vector3 _checkedAlong;

        private static ZNetScene _saplingsFrom;

        internal static void FollowTurn(Player player)
        {
            // only the local player's turns count, and the first turn seen is only remembered
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // the wheel's angle now, in degrees; the row turns by the signed change since the last
            // call
            float now = TurnOf(player);
            if (_turner == player && player.InPlaceMode() && CropInHand(player))
            {
                // the shortest signed difference is added and wrapped: seen 350 and now 10 gives
                // +20, and from a turn of 0 a change of -20 wraps to 340
                _gridTurn = Mathf.Repeat(_gridTurn + Mathf.DeltaAngle(_turnSeen, now), 360f);
            }

            // remembered on every call, so turns made with another piece in hand or outside place
            // mode never add to the row
            _turner = player;
            _turnSeen = now;
        }

        // takes the current turn as already seen, so that it is not counted as turning the row
        internal static void KeepTurn(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            _turner = player;
            _turnSeen = TurnOf(player);
        }

        // where the row stands, and the way along it
        internal static Layout LayoutFor(Player player, GameObject ghost, Plant plant, int length, int width)
        {
            if (player == null || ghost == null || plant == null)
            {
                return null;
            }

            // the look is flattened to the ground; a near-zero vector has no direction, so no row
            // is laid
            Vector3 forward = player.GetLookYaw() * Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                return null;
            }

            // the wheel's extra turn is applied about the vertical and the result normalised again
            forward = (Quaternion.Euler(0f, _gridTurn, 0f) * forward.normalized);
            forward.y = 0f;
            forward.Normalize();

            // the larger of the crop's own spacing and the one PlantingGuide gives for this ghost
            float spacing = Mathf.Max(Spacing(plant), PlantingGuide.SpacingFor(ghost, plant));

            // near existing rows the row lines up with them and keeps at least their pitch
            Vector3 sway;
            float pitch;
            if (WorldGrid.RowsAt(ghost.transform.position, out sway, out pitch))
            {
                forward = Closest(forward, sway);
                spacing = Mathf.Max(spacing, pitch);
            }
            else if (WorldGrid.On)
            {
                // with the building grid on, the row stands on its axes and spans whole grid cells
                forward = Mathf.Abs(forward.x) >= Mathf.Abs(forward.z)
                    ? new Vector3(Mathf.Sign(forward.x), 0f, 0f)
                    : new Vector3(0f, 0f, Mathf.Sign(forward.z));
                // spacing is rounded up to whole cells, at least one; with cells of 0.5 a spacing
                // of 1.05 becomes 3 cells or 1.5, and the 0.001 keeps an exact 1.0 at 2 cells
                // instead of rounding up to 3
                float box = WorldGrid.SizeFor(true);
                spacing = Mathf.Max(1f, Mathf.Ceil(spacing / box - 0.001f)) * box;
            }

            // Across is up crossed with the row's direction, so a row running along +z spreads
            // across +x; every copy takes the ghost's rotation
            return new Layout
            {
                Centre = ghost.transform.position,
                Along = forward,
                Across = Vector3.Cross(Vector3.up, forward).normalized,
                Spacing = spacing,
                Length = Mathf.Max(1, length),
                Width = Mathf.Max(1, width),
                Rotation = ghost.transform.rotation
            };
        }

        // of the axis, its opposite and the two at right angles to it, the one nearest the look
        internal static Vector3 Closest(Vector3 forward, Vector3 axis)
        {
            // ties keep the earlier candidate; with axis (1,0,0) and a look of (0.2,0,-0.9), the
            // candidate (0,0,-1) wins with 0.9 against 0.2
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.0001f)
            {
                return forward;
            }

            axis.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, axis).normalized;
            Vector3 best = axis;
            float bestDot = Vector3.Dot(forward, axis);

            foreach (Vector3 candidate in new[] { -axis, across, -across })
            {
                float dot = Vector3.Dot(forward, candidate);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = candidate;
                }
            }

            return best;
        }

        // every spot the row stands on, ours to test and to plant
        internal static List<Vector3> Spots(Vector3 centre, Vector3 along, int length, int width, float spacing)
        {
            // a flat or zero direction falls back to world forward, and the size is held to 1 to
            // 40 each way with spacing at least 0.1; Rotation stays unset since Spot does not use
            // it
            along.y = 0f;
            along = along.sqrMagnitude < 0.0001f ? Vector3.forward : along.normalized;

            Layout layout = new Layout
            {
                Centre = centre,
                Along = along,
                Across = Vector3.Cross(Vector3.up, along).normalized,
                Spacing = Mathf.Max(0.1f, spacing),
                Length = Mathf.Clamp(length, 1, 40),
                Width = Mathf.Clamp(width, 1, 40)
            };

            List<Vector3> spots = new List<Vector3>(layout.Total);
            for (int i = 0; i < layout.Total; i++)
            {
                spots.Add(layout.Spot(i));
            }

            return spots;
        }

        // the height the row stands on: the seed bed's where there is one, else the ground's
        internal static float Ground(Vector3 at, float from)
        {
            // the seed bed is probed at the height handed in, not at the spot's own; without a
            // ZoneSystem the spot's height is kept
            float mounded;
            Transform bed;
            if (SeedBed.Under(new Vector3(at.x, from, at.z), out mounded, out bed))
            {
                return mounded;
            }

            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        }

        // why the spot will not take the plant, or null if it will; the spot's height is set to
        // where the plant would stand
        internal static string WhyNot(Piece piece, Plant plant, ref Vector3 spot)
        {
            // checks run in order and the first that fails gives the reason, each a phrase without
            // its subject; the spot's height may be changed even when a later check fails
            if (ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                return "the world was not ready";
            }

            // on a seed bed the bed's height counts; elsewhere the ground, its tilling and biome
            Transform bed = null;
            float mounded;
            if (SeedBed.Under(spot, out mounded, out bed))
            {
                spot.y = mounded;
            }
            else
            {
                bed = null;
                float ground = ZoneSystem.instance.GetGroundHeight(spot);
                // the spot still holds the ghost's height here, so ground 1.8 above or below it,
                // as with a ghost at 10 and ground at 11.8, rejects the spot
                if (Mathf.Abs(ground - spot.y) > 1.5f)
                {
                    return "were too steep";
                }

                spot.y = ground;

                Heightmap heightmap = Heightmap.FindHeightmap(spot);
                if (heightmap == null)
                {
                    return "were off the map";
                }

                // tilling is needed when either the piece or the plant asks for it
                if ((piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround) && !heightmap.IsCultivated(spot))
                {
                    return "were not tilled";
                }

                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(spot);
                // None from CropPatches means no biome limit
                Heightmap.Biome wanted = CropPatches.AllowedBiomes(plant.m_biome);
                if (wanted != Heightmap.Biome.None && (wanted & biome) == 0)
                {
                    return "were the wrong biome";
                }

                string heatAndCold = SkyAndWarmth(plant, spot, biome);
                if (heatAndCold != null)
                {
                    return heatAndCold;
                }
            }

            // ward, no-build and room checks apply on seed beds as well as on open ground
            if (!PrivateArea.CheckAccess(spot, 0f, false, false))
            {
                return "were inside somebody else's ward";
            }

            if (Location.IsInsideNoBuildLocation(spot))
            {
                return "were in a no-build zone";
            }

            // a spot fails when Room finds something within reach or PlantedPickables reports a
            // block there
            if (!Room(plant, spot, bed) || PlantedPickables.Blocks(plant, spot))
            {
                return "had something in the way";
            }

            return null;
        }

        // the heat, the cold and the roof overhead, when crops are set to need room
        internal static string SkyAndWarmth(Plant plant, Vector3 spot, Heightmap.Biome biome)
        {
            // with the option off or unset, or no plant, nothing is checked here
            if (Plugin.CropsNeedRoom == null || !Plugin.CropsNeedRoom.Value || plant == null)
            {
                return null;
            }

            // a crop that does not take heat or cold grows there only under a shield
            if (!CropPatches.TakesHeat(plant) && biome == Heightmap.Biome.AshLands &&
                !ShieldGenerator.IsInsideShield(spot))
            {
                return "were too hot";
            }

            if (!CropPatches.TakesCold(plant) &&
                (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) &&
                !ShieldGenerator.IsInsideShield(spot))
            {
                return "were too cold";
            }

            // and never under a roof
            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // any hit on these layers within 100 m straight up, starting 0.3 above the spot,
            // counts as a roof
            if (Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.up, 100f, _roofMask))
            {
                return "were indoors";
            }

            return null;
        }

        // whether anything stands within the crop's reach, the seed bed under the spot aside
        private static bool Room(Plant plant, Vector3 spot, Transform bed)
        {
            if (_pieceMask == 0)
            {
                _pieceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }

            // the test sphere has the crop's grow radius, so crops with a larger reach need more
            // clear ground
            foreach (Collider hit in Physics.OverlapSphere(spot, plant.m_growRadius, _pieceMask))
            {
                if (hit == null)
                {
                    continue;
                }

                // the bed under the spot is not in the way of it
                if (bed != null && SeedBed.IsBed(hit.GetComponentInParent<Piece>()))
                {
                    continue;
                }

                // a trigger is in the way only when it belongs to a plant
                if (hit.isTrigger && hit.GetComponentInParent<Plant>() == null)
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        // the shortest and the longest the crop takes to grow, at the mod's growth rate and the
        // season's crop multiplier
        internal static bool GrowTime(Plant plant, out float least, out float most)
        {
            least = 0f;
            most = 0f;
            if (plant == null || plant.m_growTime <= 0f)
            {
                return false;
            }

            // the grow seconds from the crop's shift and the global rate are scaled by the
            // season's crop multiplier, which is 1 with seasons off for crops
            float global = GrowthPatches.PlantGlobal();
            Shift shift = GrowthPatches.CropShift(plant);
            float season = Seasons.On(Seasons.Crops) ? Seasons.CropTimeMultiplier(Seasons.Current) : 1f;

            // at least one second; with a multiplier of 1.5, 3000 seconds from the shift becomes
            // 4500
            least = Mathf.Max(1f, shift.Seconds(plant.m_growTime, global) * season);
            // the larger of the two grow times is used, so a maximum below the minimum cannot make
            // the longest shorter than the shortest
            most = Mathf.Max(least, shift.Seconds(Mathf.Max(plant.m_growTime, plant.m_growTimeMax), global) * season);
            return true;
        }

        // the sapling piece the grown prefab comes from, by its name; the table is built again for
        // each new scene
        internal static GameObject SaplingFor(GameObject grown)
        {
            if (grown == null || ZNetScene.instance == null)
            {
                return null;
            }

            // the table is rebuilt whenever the scene instance changes; when two saplings list the
            // same stage name, the first prefab in the scene's list keeps it
            if (_saplingsFrom != ZNetScene.instance)
            {
                _saplingsFrom = ZNetScene.instance;
                Saplings.Clear();

                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    if (plant == null || plant.m_grownPrefabs == null || prefab.GetComponent<Piece>() == null)
                    {
                        continue;
                    }

                    foreach (GameObject stage in plant.m_grownPrefabs)
                    {
                        if (stage != null && !Saplings.ContainsKey(stage.name))
                        {
                            Saplings[stage.name] = prefab;
                        }
                    }
                }
            }

            GameObject found;
            // looked up by the prefab name of the grown object, so a missing name gives null
            Saplings.TryGetValue(Utils.GetPrefabName(grown), out found);
            return found;
        }

        // every sapling that will take, paid out of the inventory handed in; how many it will do
        internal static int PlantGrid(GameObject sapling, Vector3 centre, Vector3 along, int length, int width, Inventory seeds,
            List<Vector3> planted = null, float spacing = 0f)
        {
            // spots are tried in Spots order; planting stops at the first spot the seeds cannot
            // pay for and skips any spot WhyNot rejects
            Piece piece = sapling != null ? sapling.GetComponent<Piece>() : null;
            Plant plant = sapling != null ? sapling.GetComponent<Plant>() : null;
            if (piece == null || plant == null || seeds == null || ZNetScene.instance == null)
            {
                return 0;
            }

            int done = 0;
            // the spacing the preview laid out, when the caller hands it in
            foreach (Vector3 spot in Spots(centre, along, length, width, spacing > 0f ? spacing : Spacing(plant)))
            {
                if (!CanPay(piece, seeds))
                {
                    break;
                }

                Vector3 at = spot;
                if (WhyNot(piece, plant, ref at) != null)
                {
                    continue;
                }

                // each sapling stands at the height WhyNot gave the spot and gets a random turn
                // about the vertical
                GameObject made = UnityEngine.Object.Instantiate(sapling, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

                if (made == null)
                {
                    continue;
                }

                ZNetView net = made.GetComponent<ZNetView>();
                if (net == null || !net.IsValid())
                {
                    continue;
                }

                // payment comes only after the spawned object has a valid network view, so a spawn
                // that did not take costs nothing
                Pay(piece, seeds);
                if (planted != null)
                {
                    planted.Add(at);
                }
                done++;
            }

            return done;
        }

        /// <summary>
        /// every requirement must be covered by the count of items with its shared name; empty
        /// entries are passed over, and an amount of zero always passes
        /// </summary>
        private static bool CanPay(Piece piece, Inventory seeds)
        {
            foreach (Piece.Requirement need in piece.m_resources)
            {
                if (need != null && need.m_resItem != null && seeds.CountItems(need.m_resItem.m_itemData.m_shared.m_name) < need.m_amount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// removes each requirement's amount by shared name; amounts of zero or less are skipped
        /// </summary>
        private static void Pay(Piece piece, Inventory seeds)
        {
            foreach (Piece.Requirement need in piece.m_resources)
            {
                if (need != null && need.m_resItem != null && need.m_amount > 0)
                {
                    seeds.RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
                }
            }
        }

        /// <summary>
        /// runs for the local player only, and everything is hidden when there is no active ghost
        /// with a Plant, the player is not placing, Plans.Active is set or the piece selection is
        /// open
        /// </summary>
        internal static void AfterGhost(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            GameObject ghost = Ghost != null ? Ghost(player) : null;
            Plant plant = ghost != null && ghost.activeSelf ? ghost.GetComponent<Plant>() : null;

            // worked out before the hiding below, but only used when the ghost stays shown
            bool seen = plant != null && Plugin.ShowGrowTimers != null && Plugin.ShowGrowTimers.Value &&
                GrowTimerGate.Allowed();

            if (plant == null || !player.InPlaceMode() || Plans.Active || Hud.IsPieceSelectionVisible())
            {
                Hide();
                return;
            }

            int length = AreaSize.Length(AreaSize.Kind.Planting);
            int width = AreaSize.Width(AreaSize.Kind.Planting);
            // a 1 by 1 row has nothing to add, so it needs more than one spot as well as the
            // preview switched on and the row allowed
            bool grid = PreviewOn && Grid(plant) && (length * width) > 1 && AreaSize.Allowed(AreaSize.Kind.Planting) && !Aside;

            if (!grid)
            {
                HideGhosts();
                // a zero total keeps the fit count off the label while the grow time may still
                // show
                _total = 0;
            }
            else
            {
                ShowGhosts(player, ghost, plant, length, width);
            }

            Label(plant, grid, seen);
        }

        private static void ShowGhosts(Player player, GameObject ghost, Plant plant, int length, int width)
        {
            // with no layout the copies go away but the label is still updated by AfterGhost
            Layout layout = LayoutFor(player, ghost, plant, length, width);
            if (layout == null)
            {
                HideGhosts();
                return;
            }

            if (_source != ghost)
            {
                Clear();
                _source = ghost;
            }

            // the centre spot needs no copy, so a 5 by 3 row wants 14 copies, never more than
            // MostGhosts
            int wanted = Mathf.Min(layout.Total - 1, MostGhosts);
            while (Ghosts.Count < wanted)
            {
                GameObject copy = Copy(ghost);
                if (copy == null)
                {
                    // a ghost with no usable mesh gives no copy; growing stops for now and is
                    // tried again on the next call
                    break;
                }

                Ghosts.Add(copy);
                GhostRed.Add(false);
            }

            // checked again a few times a second, or as soon as the row has moved
            bool recheck = _checkedTime < 0f || Time.time - _checkedTime > RecheckEvery ||
                (layout.Centre - _checkedAt).sqrMagnitude > 0.0025f ||
                Quaternion.Angle(layout.Rotation, _checkedTurn) > 1f ||
                Vector3.Angle(layout.Along, _checkedAlong) > 1f ||
                _checkedSize != layout.Length * 100 + layout.Width;

            // a move of more than 5 cm (0.0025 is 0.05 squared), a turn of more than a degree or a
            // new size counts as the row having moved
            Piece piece = ghost.GetComponent<Piece>();
            int copyIndex = 0;
            // the count only replaces _fit when this pass tests the spots, so between tests the
            // label keeps the last count
            int fit = 1; // the one in the middle

            for (int index = 0; index < layout.Total; index++)
            {
                if (layout.IsCentre(index))
                {
                    continue;
                }

                Vector3 spot = layout.Spot(index);
                bool ok = true;

                // without a Piece on the ghost no spot is tested, every copy is taken as fitting
                // and only the centre is counted
                if (recheck && piece != null)
                {
                    ok = WhyNot(piece, plant, ref spot) == null;
                    if (ok)
                    {
                        fit++;
                    }
                }

                // spots past the pool's end are still counted above, only not shown
                if (copyIndex >= Ghosts.Count)
                {
                    continue;
                }

                GameObject copy = Ghosts[copyIndex];
                // a destroyed copy keeps its slot, so the copies after it keep their own indexes
                if (copy == null)
                {
                    copyIndex++;
                    continue;
                }

                // copies are moved only when the spots are tested, so between tests they stay
                // where they were last put
                if (recheck)
                {
                    copy.transform.SetPositionAndRotation(spot, layout.Rotation);
                    // copyIndex is also the copy's slot in GhostRed
                    Tint(copyIndex, copy, !ok);
                }

                if (!copy.activeSelf)
                {
                    copy.SetActive(true);
                }

                copyIndex++;
            }

            // copies left over from a bigger row are hidden
            for (int spare = copyIndex; spare < Ghosts.Count; spare++)
            {
                if (Ghosts[spare] != null && Ghosts[spare].activeSelf)
                {
                    Ghosts[spare].SetActive(false);
                }
            }

            if (recheck)
            {
                // the state the next call compares against to decide whether the row has moved
                _checkedTime = Time.time;
                _checkedAt = layout.Centre;
                _checkedTurn = layout.Rotation;
                _checkedAlong = layout.Along;
                _checkedSize = layout.Length * 100 + layout.Width;
                _fit = fit;
                _total = layout.Total;
            }
        }

        // tints a copy red, or takes the tint off again
        private static void Tint(int index, GameObject copy, bool red)
        {
            // without a MaterialMan or a GhostRed slot nothing is tinted or remembered
            if (MaterialMan.instance == null || index >= GhostRed.Count)
            {
                return;
            }

            if (red)
            {
                // the colour goes to red and the glow to a dimmer red
                MaterialMan.instance.SetValue(copy, ColorId, Color.red, false);
                MaterialMan.instance.SetValue(copy, EmissionId, Color.red * 0.7f, false);
            }
            else if (GhostRed[index])
            {
                MaterialMan.instance.ResetValue(copy, ColorId);
                MaterialMan.instance.ResetValue(copy, EmissionId);
            }

            GhostRed[index] = red;
        }

        // the meshes of the one in hand, minus its farther LODs and anything without a mesh
        private static GameObject Copy(GameObject ghost)
        {
            // the parent of all copies is made once and kept across scene loads
            if (_root == null)
            {
                _root = new GameObject("CysaRa_PlantingPreview");
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }

            // renderers that show only at farther detail levels, not in the nearest one, are left
            // out, so each copy carries just the close-up meshes
            HashSet<Renderer> far = new HashSet<Renderer>();
            foreach (LODGroup group in ghost.GetComponentsInChildren<LODGroup>())
            {
                LOD[] lods = group.GetLODs();
                for (int lod = 1; lod < lods.Length; lod++)
                {
                    foreach (Renderer renderer in lods[lod].renderers)
                    {
                        if (renderer != null && Array.IndexOf(lods[0].renderers, renderer) < 0)
                        {
                            far.Add(renderer);
                        }
                    }
                }
            }
            // made inactive so it stays hidden until ShowGhosts places it
            GameObject holder = new GameObject("CysaRa_PlantingSpot");
            holder.SetActive(false);
            holder.transform.SetParent(_root.transform, false);

            // each mesh is placed relative to the ghost's root, with the ghost's own scale taken
            // out of it; the holder then carries the ghost's scale
            Transform ghostRoot = ghost.transform;
            Vector3 ghostScale = ghostRoot.lossyScale;

            int meshes = 0;
            foreach (MeshRenderer renderer in ghost.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled || far.Contains(renderer))
                {
                    continue;
                }

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                GameObject piece = new GameObject(renderer.name);
                piece.transform.SetParent(holder.transform, false);
                // with a ghost scale of 2, a mesh 1 m from the root in the world gets a local
                // offset of 0.5, and the holder's scale of 2 puts it back at 1 m
                piece.transform.localPosition = ghostRoot.InverseTransformPoint(renderer.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(ghostRoot.rotation) * renderer.transform.rotation;
                Vector3 lossy = renderer.transform.lossyScale;
                // the 0.0001 floor keeps a zero ghost scale from dividing by zero
                piece.transform.localScale = new Vector3(
                    lossy.x / Mathf.Max(0.0001f, ghostScale.x),
                    lossy.y / Mathf.Max(0.0001f, ghostScale.y),
                    lossy.z / Mathf.Max(0.0001f, ghostScale.z));
                piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;

                MeshRenderer copyRenderer = piece.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer.sharedMaterials;
                // the copies cast and take no shadows
                copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                copyRenderer.receiveShadows = false;
                meshes++;
            }

            holder.transform.localScale = ghostScale;
            // a ghost with no usable mesh gives no holder, and ShowGhosts stops adding copies for
            // now
            if (meshes == 0)
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            return holder;
        }

        // how many spots fit and how long the crop grows, with a note in winter
        private static void Label(Plant plant, bool grid, bool timers)
        {
            string line = null;
            // the count needs a row of more than one spot, as last set in _total
            if (grid && _total > 1)
            {
                line = Loc.T("plant_preview_fit", _fit, _total);
            }

            float quick;
            float late;
            if (timers && GrowTime(plant, out quick, out late))
            {
                string called = Localization.instance != null ? Localization.instance.Localize(plant.m_name) : plant.m_name;
                // when the shortest and longest are within a minute, as 3000 and 3040 seconds are,
                // one time is shown; 3000 and 4000 show both
                string grows = late - quick < 60f
                    ? Loc.T("plant_preview_grows_one", called, FarmPatches.Spell(quick))
                    : Loc.T("plant_preview_grows", called, FarmPatches.Spell(quick), FarmPatches.Spell(late));
                if (Seasons.Is(Seasons.Crops, Seasons.Season.Winter))
                {
                    grows += "\n" + Loc.T("plant_preview_winter");
                }

                line = line == null ? grows : line + "\n" + grows;
            }

            // hidden when there is nothing to say, no HUD or no graphics
            if (line == null || Hud.instance == null || GUIManager.IsHeadless())
            {
                HideLabel();
                return;
            }

            // the label is made on first need; when that fails nothing shows now and it is tried
            // again on the next call
            if (_label == null || _text == null)
            {
                CreateLabel();
                if (_label == null || _text == null)
                {
                    return;
                }
            }

            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }

            // the text is only set when it has changed, compared ordinally
            if (!string.Equals(line, _shown, StringComparison.Ordinal))
            {
                _shown = line;
                _text.text = line;
            }
        }

        // a text on the HUD, below the middle of the screen
        private static void CreateLabel()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                return;
            }

            Vector2 anchor = new Vector2(0.5f, 0.5f);
            // centred on the screen and 120 pixels down, in a box of 520 by 80 with a black
            // outline
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, anchor, anchor,
                new Vector2(0f, -120f), gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black,
                520f, 80f, false);

            _text = _label != null ? _label.GetComponent<Text>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.UpperCenter;
                // the label does not catch mouse clicks
                _text.raycastTarget = false;
            }

            // forgets the last text, so the next Label call writes into the new label
            _shown = null;
        }

        /// <summary>
        /// hides copies and label and forgets the row's size, so a later label shows no count
        /// </summary>
        internal static void Hide()
        {
            HideGhosts();
            HideLabel();
            _total = 0;
        }

        private static void HideLabel()
        {
            if (_label != null && _label.activeSelf)
            {
                _label.SetActive(false);
            }
        }

        private static void HideGhosts()
        {
            // resetting the test time means the next showing tests and places the copies at once,
            // rather than showing them at their old spots
            _checkedTime = -1f;
            foreach (GameObject copy in Ghosts)
            {
                if (copy != null && copy.activeSelf)
                {
                    copy.SetActive(false);
                }
            }
        }

        /// <summary>
        /// destroys every copy rather than hiding it; ShowGhosts sets _source after calling this
        /// and builds the pool again
        /// </summary>
        private static void Clear()
        {
            foreach (GameObject copy in Ghosts)
            {
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
            }

            Ghosts.Clear();
            GhostRed.Clear();
            _checkedTime = -1f;
        }
    }
}
