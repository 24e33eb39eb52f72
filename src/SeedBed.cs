/*
 * Adds a hammer-built seed bed, a soil-tinted clone of a wooden floor, and lets crops standing on
 * one grow where the game would refuse them. Under casts a short downward ray on the piece layer
 * to find a bed below a point, and BedOf caches that answer per plant. AfterHealth runs after the
 * game has set a crop's status and, when a bed is below, replaces a failing status with Healthy or
 * NoSpace from Room's overlap test. FixGhost gives a placement preview the same bed test. Register
 * hooks Apply so the piece's enabled flag follows the synced setting.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class SeedBed
    {
        internal const string PrefabName = "MP_seed_bed";
        //             How long a crop goes before it checks again for a bed under it.
        private const float Recheck = 30f;
        private static readonly Color Soil = new Color(0.42f, 0.30f, 0.20f, 1f);
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Zero means the layer mask has not been looked up yet; Under fills it on first use.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// Shared hit buffer, so a single downward ray sees at most 16 colliders and any further
        /// hits are ignored.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private sealed class Mark
        {
            public Transform Bed;
            //             Far enough back that the first check is made as soon as the crop wants to know.
            public float At = -100f;
        }

        /// <summary>
        /// Weakly keyed, so a crop's entry goes away with the crop and nothing has to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, Mark> Marks = new ConditionalWeakTable<Plant, Mark>();
        private static readonly AccessTools.FieldRef<Plant, Plant.Status> PlantStatus =
            SafeAccess.FieldRef<Plant, Plant.Status>("m_status");
        /// <summary>
        /// The pieces that Register added, kept so Apply can switch them on and off later.
        /// </summary>
        private static readonly System.Collections.Generic.List<Piece> Pieces = new System.Collections.Generic.List<Piece>();
        /// <summary>
        /// Overlap buffer for Room; beyond 32 colliders the rest are not looked at.
        /// </summary>
        private static readonly Collider[] Space = new Collider[32];
        private static bool _told;
        private static int _spaceMask;
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static void Register()
        {
            GameObject prefab = null;
            // The names are tried in order and only the first prefab that exists is cloned.
            foreach (string source in new[] { "wood_floor", "wood_floor_1x1" })
            {
                if (PrefabManager.Instance.GetPrefab(source) != null)
                {
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                    break;
                }
            }
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Plugin.Log.LogWarning("Could not find a wooden floor to build the seed bed from, "
                    + "so the seed bed is unavailable.");
                return;
            }

            Paint(prefab);
            piece.m_name = Loc.Token("plant_seedbed");
            piece.m_description = Loc.Token("plant_seedbed_desc");
            CustomPiece custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("plant_seedbed"),
                Description = Loc.Token("plant_seedbed_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 4, Recover = true },
                },
            });
            // When Jotunn rejects the piece, neither the piece nor the Apply hooks are set up.
            if (!PieceManager.Instance.AddPiece(custom)) { return; }
            if (custom.Piece != null) { Pieces.Add(custom.Piece); }
            // Apply runs again on every synced settings change and after Jotunn registers pieces,
            // and once now for the current value.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        //             The soil tint is put on copies of the materials once, at registration.
        private static void Paint(GameObject prefab)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) { continue; }
                Material[] set = r.sharedMaterials;
                for (int i = 0; i < set.Length; i++)
                {
                    if (set[i] == null) { continue; }
                    // Each material is copied before tinting, so the source floor's shared
                    // materials keep their colour. A white material becomes 0.42, 0.30, 0.20.
                    Material made = new Material(set[i]);
                    if (made.HasProperty("_Color")) { made.color = made.color * Soil; }
                    set[i] = made;
                }
                r.sharedMaterials = set;
            }
        }

        internal static void Apply()
        {
            foreach (Piece p in Pieces)
            {
                // Destroyed piece references are skipped rather than removed.
                if (p != null) { p.m_enabled = On; }
            }
        }

        internal static bool IsBed(Piece piece)
        {
            return piece != null && Utils.GetPrefabName(piece.gameObject) == PrefabName;
        }

        internal static bool Under(Vector3 at, out float top, out Transform bed)
        {
            top = at.y;
            bed = null;
            if (!On) { return false; }
            if (_mask == 0) { _mask = LayerMask.GetMask("piece"); }
            // The ray starts 1.2 above the point and runs 2.6 down, so it finds bed tops from 1.2
            // above to 1.4 below.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 1.2f, Vector3.down, Hits, 2.6f, _mask);
            //             The closest bed hit wins.
            float least = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = Hits[i];
                // A normal with y under 0.6 is a side or underside rather than a top; hits no
                // nearer than the best so far are skipped.
                if (hit.collider == null || hit.normal.y < 0.6f || hit.distance >= least) { continue; }
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                if (!IsBed(piece)) { continue; }
                least = hit.distance;
                top = hit.point.y;
                bed = piece.transform;
            }
            return bed != null;
        }

        internal static Transform BedOf(Plant plant)
        {
            if (!On || plant == null) { return null; }
            Mark mark = Marks.GetOrCreateValue(plant);
            // A new entry starts at -100, so it is checked at once. After a check at t = 50, the
            // next comes on the first call after t = 80, so a bed built at t = 55 is only noticed
            // then.
            if (Time.time - mark.At > Recheck || (mark.Bed == null && mark.At < 0f))
            {
                mark.At = Time.time;
                float top;
                Transform bed;
                // A miss is cached too, so the crop counts as off a bed until the next check.
                mark.Bed = Under(plant.transform.position, out top, out bed) ? bed : null;
            }
            return mark.Bed;
        }

        //             Placed after the game has judged the crop, because whatever else it looked for,
        //             tilled ground, sun, the right biome or warmth, is not there on a bed, and leaving
        //             any of those blamed keeps a crop from growing.
        internal static void AfterHealth(Plant plant)
        {
            if (PlantStatus == null || plant == null) { return; }
            Plant.Status left = PlantStatus(plant);
            // These two statuses are left exactly as the game set them.
            if (left == Plant.Status.Healthy || left == Plant.Status.NoAttachPiece) { return; }
            if (BedOf(plant) == null) { return; }

            // The field accessor writes the crop's own status, so the game sees the replaced
            // value.
            PlantStatus(plant) = Room(plant) ? Plant.Status.Healthy : Plant.Status.NoSpace;
            // The note is logged once per session, on the first crop that is rescued.
            if (!_told)
            {
                _told = true;
                Plugin.Detail("A crop in a seed bed grows without tilled ground, sun, biome or warmth"
                    + " rules. Seasons still rest it in winter unless it is kept warm.");
            }
        }

        //             Anything solid within the crop's grow radius, or another healthy crop, leaves no
        //             room; the bed itself never counts.
        private static bool Room(Plant plant)
        {
            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid");
            }
            int n = Physics.OverlapSphereNonAlloc(plant.transform.position, plant.m_growRadius, Space, _spaceMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = Space[i];
                // The crop's own colliders never block it.
                if (c == null || c.transform.IsChildOf(plant.transform)) { continue; }
                if (IsBed(c.GetComponentInParent<Piece>())) { continue; }
                Plant other = c.GetComponentInParent<Plant>();
                // A neighbouring crop blocks only while it is healthy.
                if (other != null && (other == plant || other.GetStatus() != Plant.Status.Healthy)) { continue; }
                return false;
            }
            return true;
        }

        //             On a bed the result is swapped for the one the crop would have on flat ground;
        //             placement blocked for other reasons is still the game's to refuse.
        internal static bool FixGhost(Player player, GameObject ghost, ref Player.PlacementStatus status,
            out string why)
        {
            why = null;
            if (!On || ghost == null) { return false; }
            Plant crop = ghost.GetComponent<Plant>();
            Piece piece = ghost.GetComponent<Piece>();
            if (crop == null || piece == null) { return false; }
            // Zone, player and no-hit refusals are left to the game, and false says nothing was
            // changed.
            if (status == Player.PlacementStatus.PrivateZone
                || status == Player.PlacementStatus.NoBuildZone
                || status == Player.PlacementStatus.BlockedbyPlayer
                || status == Player.PlacementStatus.NoRayHits)
            {
                return false;
            }

            Vector3 at = ghost.transform.position;
            float top;
            Transform bed;
            if (!Under(at, out top, out bed)) { return false; }

            // Planting.WhyNot returns null when the crop fits; any reason it gives turns into
            // MoreSpace, and that reason is handed back through why.
            why = Planting.WhyNot(piece, crop, ref at);
            status = why == null ? Player.PlacementStatus.Valid : Player.PlacementStatus.MoreSpace;
            return true;
        }
    }
}
