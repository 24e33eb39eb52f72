/*
 * Gathers, per board, the fires, smelters, cooking stations, feeders, damaged player-built pieces,
 * other tamed creatures and item drops inside the board's area. Of finds or creates the scan for a
 * board and refills it only once its 2.5-second window has passed, so callers inside that window
 * share the same lists. Fill empties every list, reads the board's center and radius once, and
 * runs a filter per kind, each checking distance on the XZ plane. The collider buffer, layer mask
 * and scan table are static and shared by all boards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// One reading of the area a board raises its crew from - every open chore in
// range, refreshed at most every few seconds.
internal sealed class HallScan
{
    internal readonly List<Fireplace> Fires = new List<Fireplace>();
    internal readonly List<Smelter> Smelters = new List<Smelter>();
    internal readonly List<CookingStation> Cookers = new List<CookingStation>();
    internal readonly List<Container> Feeders = new List<Container>();
    internal readonly List<WearNTear> Damaged = new List<WearNTear>();
    internal readonly List<ItemDrop> Drops = new List<ItemDrop>();
    internal readonly List<Character> Tames = new List<Character>();
    /// <summary>
    /// Time.time at which the next Of call refills; it starts at zero, so a new scan fills on its
    /// first request.
    /// </summary>
    internal float Until;

    private static int _itemMask;
    /// <summary>
    /// Passed by ref to CompanionJobs.Overlap, so that call can swap in another array; only the
    /// first returned count of entries belong to the current query.
    /// </summary>
    private static Collider[] Hits = new Collider[512];
    private static readonly Dictionary<int, HallScan> Scans = new Dictionary<int, HallScan>();

    internal static HallScan Of(HallBoardPost board)
    {
        // Keyed by instance id, so each board object keeps its own scan.
        int key = board.GetInstanceID();
        if (!Scans.TryGetValue(key, out HallScan scan))
        {
            // A board that was cleared or rebuilt would otherwise linger here; the
            // lists are small but nothing else ever clears them.
            if (Scans.Count > 64) Scans.Clear();
            scan = new HallScan();
            Scans[key] = scan;
        }
        if (UnityEngine.Time.time >= scan.Until)
        {
            // The deadline is set before filling: a call at time 10.0 fills, and calls up to 12.5
            // get those same lists back.
            scan.Until = UnityEngine.Time.time + 2.5f;
            scan.Fill(board);
        }
        return scan;
    }

    private void Fill(HallBoardPost board)
    {
        // Every list is cleared first so a refill never keeps entries from the last reading.
        Fires.Clear(); Smelters.Clear(); Cookers.Clear(); Feeders.Clear();
        Damaged.Clear(); Drops.Clear(); Tames.Clear();
        board.Area(out Vector3 at, out float r);

        foreach (Fireplace fire in StationRegistry.Fires())
        {
            if (fire == null || !fire.isActiveAndEnabled) continue;
            // Distance is flat, so a fire well above or below the board still counts if its XZ
            // offset is within r.
            if (Utils.DistanceXZ(fire.transform.position, at) > r) continue;
            if (!HallRules.MayTend(fire)) continue;
            Fires.Add(fire);
        }
        foreach (Smelter plant in StationRegistry.Smelters())
        {
            if (plant == null || !plant.isActiveAndEnabled) continue;
            if (Utils.DistanceXZ(plant.transform.position, at) > r) continue;
            if (!HallRules.MayTend(plant)) continue;
            Smelters.Add(plant);
        }
        int cooking = CompanionJobs.Overlap(at, r, ref Hits);
        var seenCooking = new HashSet<CookingStation>();
        for (int i = 0; i < cooking; i++)
        {
            Collider hit = Hits[i];
            var station = hit != null ? hit.GetComponentInParent<CookingStation>() : null;
            // A station can own several colliders; the set lets it through only once.
            if (station == null || !seenCooking.Add(station)) continue;
            // The hit collider may lie inside the sphere while the station's own position is
            // outside, so the position is checked again.
            if (Utils.DistanceXZ(station.transform.position, at) > r) continue;
            if (!HallRules.MayTend(station)) continue;
            Cookers.Add(station);
        }
        // Companion feeders and tame-pen troughs the board's owner may use.
        foreach (Container box in ContainerRegistry.Live())
        {
            if (box == null || !box.isActiveAndEnabled) continue;
            if (!CompanionFeeder.IsFeeder(box) && !TamePens.IsTameFeeder(box)) continue;
            if (Utils.DistanceXZ(box.transform.position, at) > r) continue;
            if (!HallChests.Usable(box, board.Creator)) continue;
            Feeders.Add(box);
        }

        foreach (WearNTear piece in WearNTear.GetAllInstances())
        {
            if (piece == null || !piece.isActiveAndEnabled) continue;
            if (Utils.DistanceXZ(piece.transform.position, at) > r) continue;
            // Only pieces below 75% health qualify: 0.74 is kept, 0.75 is skipped.
            if (piece.GetHealthPercentage() >= 0.75f) continue;
            var plain = piece.GetComponent<Piece>();
            // A piece must be player-placed and list build resources to be counted.
            if (plain == null || !plain.IsPlacedByPlayer() || plain.m_resources == null
                || plain.m_resources.Length == 0) continue;
            // Ships and carts are left out.
            if (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null) continue;
            Damaged.Add(piece);
        }

        // Tamed beasts in range, but not the crew's own companions.
        foreach (Character beast in Character.GetAllCharacters())
        {
            if (beast == null || beast.IsDead() || beast.IsPlayer()) continue;
            if (!beast.IsTamed() || beast.m_group == "CysaRaCompanion") continue;
            if (Utils.DistanceXZ(beast.transform.position, at) > r) continue;
            Tames.Add(beast);
        }

        // Zero means the mask has not been looked up yet; the result is kept for later fills.
        if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
        // Unlike the cooking query, this call allocates a new array on each fill.
        Collider[] near = Physics.OverlapSphere(at, r, _itemMask);
        var seenDrops = new HashSet<ItemDrop>();
        foreach (Collider hit in near)
        {
            var drop = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
            if (drop == null) continue;
            if (drop.m_itemData?.m_shared == null) continue;
            // Several colliders can belong to one drop, so each drop is added once.
            if (!seenDrops.Add(drop)) continue;
            if (Utils.DistanceXZ(drop.transform.position, at) > r) continue;
            var view = drop.GetComponent<ZNetView>();
            // Drops without a valid network view are skipped.
            if (view == null || !view.IsValid()) continue;
            Drops.Add(drop);
        }
    }
}
