using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The station gates the Hall's work goes through: what may go into a station,
    // and which stations the Hall may tend at all.
    internal static class HallRules
    {
        // May the board put this item into this station at all
        internal static bool MayFeed(Component station, string prefab, string shared)
        {
            // A missing station has no rules, so feeding is allowed.
            if (station == null)
                return true;
            // Station scripts may sit on a child object, so the network view is looked for on the
            // parents too.
            ZNetView nview = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>();
            return !StationRules.Leaves(station, nview, prefab, shared);
        }

        // A station must be standing, not paused, allowed by its rules and placed by a player
        internal static bool MayTend(Component station)
        {
            if (station == null)
                return false;
            ZNetView nview = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>();
            // Paused or rule-refused stations are passed over even if a player placed them.
            if (nview == null || !nview.IsValid() || StationPause.Paused(nview) || !StationRules.Allowed(station, nview))
                return false;
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            // Stations spawned by the world have no player creator and are never tended.
            return piece != null && piece.IsPlacedByPlayer();
        }
    }
}
