using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Which chests a Hall board's work may borrow from. A chest must be placed by a
    // player, still standing, not in use or locked, not a tombstone, creature or rack,
    // and open to the board's owner - private chests only to their creator.
    internal static class HallChests
    {
        // The game's list of wards and the checks a ward makes, looked up once
        private static readonly FieldInfo AreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// A null delegate means the method could not be bound; WardAllows then lets every chest
        /// through rather than failing.
        /// </summary>
        private static readonly Func<PrivateArea, bool> AreaEnabled = SafeAccess.Call<Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
        /// <summary>
        /// If only this lookup fails, a ward placed by someone else always blocks the owner.
        /// </summary>
        private static readonly Func<PrivateArea, long, bool> AreaPermits = SafeAccess.Call<Func<PrivateArea, long, bool>>(typeof(PrivateArea), "IsPermitted", typeof(long));

        internal static bool Usable(Container chest, long owner)
        {
            // A chest with no inventory has nothing to take or give, so it is refused before any
            // other check.
            if (chest == null || !chest.isActiveAndEnabled || chest.GetInventory() == null)
                return false;
            ZNetView nview = chest.GetComponent<ZNetView>();
            // Creatures, tombstones and racks carry a Container too but are not storage the board
            // may borrow from.
            if (nview == null || !nview.IsValid() || chest.GetComponent<Character>() != null
                || chest.GetComponent<TombStone>() != null || chest.GetComponent<CompanionRack>() != null)
                return false;
            // The Piece may sit on a parent object, so both are tried.
            Piece piece = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
            // A chest another player has open, or one in use by shared storage or locked, is
            // skipped so two users never work the same inventory.
            if (piece == null || !piece.IsPlacedByPlayer() || chest.IsInUse() || SharedChests.InUseAnywhere(chest) || ChestLock.Locked(chest))
                return false;
            // With owner 0 the board has no creator, so the privacy and access checks are skipped
            // and only the ward check stays.
            if (chest.m_privacy == Container.PrivacySetting.Private && owner != 0 && piece.GetCreator() != owner)
                return false;
            if (owner != 0 && !PieceAccess.MayUse(chest, owner))
                return false;
            // Last, a chest that heeds wards must not stand in one the owner may not use
            return !chest.m_checkGuardStone || WardAllows(chest.transform.position, owner);
        }

        // Inside an active ward the owner must have placed it or be permitted on it
        private static bool WardAllows(Vector3 at, long owner)
        {
            // No owner, no IsEnabled binding or no readable ward list all count as allowed.
            if (owner == 0 || AreaEnabled == null
                || !(AreasField?.GetValue(null) is List<PrivateArea> areas))
                return true;
            foreach (PrivateArea area in areas)
            {
                // Only an enabled ward whose radius covers the spot on the ground plane matters; a
                // chest exactly on the edge is outside.
                if (area == null || !AreaEnabled(area) || Utils.DistanceXZ(area.transform.position, at) >= area.m_radius)
                    continue;
                Piece ward = area.GetComponent<Piece>();
                // One ward the owner may use is not enough; every covering ward must allow it, or
                // the chest is refused.
                if ((ward != null && ward.GetCreator() == owner) || (AreaPermits != null && AreaPermits(area, owner)))
                    continue;
                return false;
            }
            return true;
        }

        // A board's chest list is rebuilt at most every second and a half; in between,
        // only chests that are gone or busy are dropped from it. Per board, so two
        // Halls do not fight over it.
        private sealed class Cached { internal float Until; internal readonly List<Container> List = new List<Container>(); }
        /// <summary>
        /// Keyed by Unity instance id, which is unique per live object but not kept across
        /// sessions.
        /// </summary>
        private static readonly Dictionary<int, Cached> Cache = new Dictionary<int, Cached>();

        internal static List<Container> Of(HallBoardPost board)
        {
            int who = board.GetInstanceID();
            if (!Cache.TryGetValue(who, out Cached seen))
            {
                // Ids of destroyed boards are never removed one by one, so past 64 entries the
                // whole cache is dropped and rebuilt on demand.
                if (Cache.Count > 64)
                    Cache.Clear();
                Cache[who] = seen = new Cached();
            }
            if (Time.time < seen.Until)
            {
                // Between rebuilds a chest may leave the area or turn private and stay listed
                // until the next rebuild; only destroyed and busy ones are dropped here.
                seen.List.RemoveAll(c => c == null || c.IsInUse());
                return seen.List;
            }
            // The window is set before the scan, so a scan that throws does not run again on every
            // call until it expires.
            seen.Until = Time.time + 1.5f;
            seen.List.Clear();
            board.Area(out Vector3 at, out float radius);
            long owner = board.Creator;
            foreach (Container chest in ContainerRegistry.Live())
            {
                if (chest == null || Utils.DistanceXZ(chest.transform.position, at) > radius)
                    continue;
                if (CompanionFeeder.IsFeeder(chest) || TamePens.IsTameFeeder(chest))
                    continue;                        // a stable keeps its own
                if (!Usable(chest, owner))
                    continue;
                seen.List.Add(chest);
            }
            // the one nearest the work first, so going for an item takes the shortest walk
            seen.List.Sort((a, b) => Utils.DistanceXZ(a.transform.position, at).CompareTo(Utils.DistanceXZ(b.transform.position, at)));
            return seen.List;
        }

        // A job resolved earlier still wants to be the same chest; if it is gone,
        // out of the area or no longer usable, there is none
        internal static Container ById(HallBoardPost board, ZDOID id)
        {
            if (id.IsNone() || ZNetScene.instance == null)
                return null;
            GameObject found = ZNetScene.instance.FindInstance(id);
            Container chest = found != null ? found.GetComponent<Container>() : null;
            if (chest == null)
                return null;
            board.Area(out Vector3 at, out float radius);
            // The extra half metre keeps a chest right at the rim from dropping in and out when it
            // and the area centre are measured slightly differently.
            return Utils.DistanceXZ(chest.transform.position, at) <= radius + 0.5f && Usable(chest, board.Creator) ? chest : null;
        }

        // All of an item these chests hold among them - what is actually on hand
        internal static int Count(List<Container> chests, string shared)
        {
            int had = 0;
            foreach (Container chest in chests)
            {
                Inventory inv = chest.GetInventory();
                if (inv != null)
                    had += inv.CountItems(shared, -1, true);
            }
            return had;
        }

        // One of an item, and the chest to take it from - nearest first
        internal static Container Holding(List<Container> chests, string shared, Vector3 near)
        {
            Container from = null;
            float best = float.MaxValue;
            foreach (Container chest in chests)
            {
                Inventory inv = chest.GetInventory();
                if (inv == null || inv.CountItems(shared, -1, true) <= 0)
                    continue;
                // Full 3D distance here, unlike the ground-plane area checks, so a chest one floor
                // up counts as farther.
                float dist = Vector3.Distance(chest.transform.position, near);
                if (dist < best)
                {
                    best = dist;
                    from = chest;
                }
            }
            return from;
        }

        // A chest with room for an item - one already holding some of it first,
        // then any with room; nearest first either way
        internal static Container Room(List<Container> chests, ItemDrop.ItemData item, Vector3 near)
        {
            if (item == null)
                return null;
            Container into = null;
            float best = float.MaxValue;
            // Pass 0 looks only at chests that already hold the item; pass 1 runs only if none was
            // found, and takes any chest with room. Example: a chest 2 m away with room but none
            // of it loses to one 9 m away that holds some.
            for (int pass = 0; pass < 2 && into == null; pass++)
            {
                foreach (Container chest in chests)
                {
                    Inventory inv = chest.GetInventory();
                    // Room is tested for a single item, not the whole stack.
                    if (inv == null || !inv.CanAddItem(item, 1))
                        continue;
                    if (pass == 0 && inv.CountItems(item.m_shared.m_name, -1, true) == 0)
                        continue;
                    float dist = Vector3.Distance(chest.transform.position, near);
                    if (dist < best)
                    {
                        best = dist;
                        into = chest;
                    }
                }
            }
            return into;
        }

        // How many of an item a job leaves behind: its own amount, or the station
        // rules' amount if that is higher
        internal static int Keep(string shared, int jobKeep) =>
            Mathf.Max(jobKeep, StationRules.Keep(shared, 0));
    }
}
