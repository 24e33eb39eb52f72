// The plug-in's own VillageBanner, written from its users: the banner a village flies.
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The village's own banner, MP_VillageBanner: a copy of the game's banner that belongs to the
    /// village rather than to a builder. It is not in any build menu; VillageLife counts it among a
    /// village's folk and VillageClear among the prefabs that make up a village.
    /// </summary>
    internal static class VillageBanner
    {
        internal const string Name = "MP_VillageBanner";
        private const string Source = "piece_banner01";

        private static bool _done;

        internal static void Register()
        {
            if (_done) return;
            _done = true;
            if (PrefabManager.Instance.GetPrefab(Name) != null) return;
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(Name, Source);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not make the village banner from " + Source + ", so villages fly none.");
                return;
            }
            Piece piece = made.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = Loc.Token("village_banner");
                // Nobody built it, so nobody may take it down with the hammer.
                piece.m_canBeRemoved = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        }
    }
}
