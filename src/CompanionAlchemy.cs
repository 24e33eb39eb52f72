using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The companion as alchemist. It gathers the fermenters and brewing stations near its job that the owner may use.
    // It then taps a ready brew, brews a wanted potion, or fills a barrel, in that order.
    internal static class CompanionAlchemy
    {
        /// <summary>
        /// Reused by every scan so no array is made per call; Overlap takes it by ref and may hand
        /// back a larger one.
        /// </summary>
        private static Collider[] Hits = new Collider[256];
        private static readonly List<Fermenter> Barrels = new List<Fermenter>();
        private static readonly List<CraftingStation> Breweries = new List<CraftingStation>();
        /// <summary>
        /// Instance IDs of stations already taken this scan, so a station hit through several
        /// colliders is counted once.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        /// <summary>
        /// Fills Barrels and Breweries with the stations near the spot that are placed and that the
        /// owner may use. Only a fermenter or crafting station is kept.
        /// </summary>
        private static void Scan(Vector3 at, long ownerId)
        {
            Barrels.Clear();
            Breweries.Clear();
            Seen.Clear();
            int found = CompanionJobs.Overlap(at, 8f, ref Hits);
            for (int i = 0; i < found; i++)
            {
                Collider c = Hits[i];
                if (c == null) continue;
                // Several colliders can belong to one station, so the component found here is what
                // gets checked for duplicates.
                Component station = CompanionJobs.Fits(JobKind.Alchemist, c.gameObject);
                if (station == null || !Seen.Add(station.GetInstanceID()) || !CompanionJobs.Placed(station)
                    || !CompanionSense.OwnerCanAccess(station.transform.position, ownerId)) continue;
                Fermenter f = station as Fermenter;
                if (f != null)
                {
                    Barrels.Add(f);
                    // A fermenter is never also counted as a brewery.
                    continue;
                }
                CraftingStation brewery = station as CraftingStation;
                if (brewery != null)
                {
                    Breweries.Add(brewery);
                }
            }
        }

        // One pass over the nearby stations: a ready brew is tapped first, then a brew is made, then a barrel is filled.
        // With no station, no chest or nothing to do, the job rests for a while.
        internal static void Choose(JobState job, Character self, Container bag, long ownerId)
        {
            Vector3 at = job.At;
            Scan(at, ownerId);
            if (Barrels.Count + Breweries.Count == 0)
            {
                CompanionJobs.SetNeed(job, null, null);
                job.RestUntil = Time.time + 3f;
                return;
            }
            // Without a chest nearby a brew has nowhere to go.
            if (CompanionJobs.Chests(at, ownerId).Count == 0)
            {
                // Unlike the other rests, this names what is missing, so the need can be shown.
                CompanionJobs.SetNeed(job, "jobs_need_chest", "");
                job.RestUntil = Time.time + 5f;
                return;
            }
            CompanionCook.Pick pick = new CompanionCook.Pick();
            // Each step runs only while nothing is found yet, so a ready brew is always tapped
            // before anything is made or filled.
            CompanionCook.TapReady(job, bag, at, ownerId, Barrels, pick);
            if (!pick.Found) CompanionCook.BrewAny(job, self, bag, at, ownerId, ownerId, Breweries, pick);
            if (!pick.Found) CompanionCook.FillAny(job, at, Barrels, pick);
            if (pick.Found)
            {
                job.Begin(pick.Step, pick.Best, pick.What);
                // Tapping leaves nothing to fetch, so any need left by an earlier step is cleared.
                CompanionJobs.SetNeed(job, pick.Step == JobStep.Tap ? null : pick.Need, pick.NeedItem);
                return;
            }
            // An empty item name stands in when no step named one.
            CompanionJobs.SetNeed(job, pick.Need ?? "jobs_need_brew", pick.NeedItem ?? "");
            job.RestUntil = Time.time + 3f;
        }
    }
}
