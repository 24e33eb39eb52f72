// The first village near where a world's players wake: notes, while the world's land is being made, that the world was made with Village near the start on, so a missing first village can later be told apart from a world made without one.
using UnityEngine;

namespace CysaRa.Content
{
    internal static class VillageStart
    {
        private static bool _offered;

        /// <summary>
        /// Whether this world was made with a first village offered: noted this session, or kept in the world as
        /// the global key MP_VillageStartTried.
        /// </summary>
        internal static bool Offered
        {
            get
            {
                if (_offered) return true;
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Village.StartTriedKey);
            }
        }

        internal static void Reset()
        {
            _offered = false;
        }

        /// <summary>
        /// Before the locations are laid out: on the server of a world whose locations are not made yet, with
        /// villages and Village near the start on, the first village is offered and the world remembers it.
        /// </summary>
        internal static void WatchLandBeingMade(ZoneSystem zones)
        {
            if (zones == null || zones.m_locationsGenerated) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!Village.On || Village.NearTheStart == null || !Village.NearTheStart.Value) return;
            _offered = true;
            if (!zones.GetGlobalKey(Village.StartTriedKey)) zones.SetGlobalKey(Village.StartTriedKey);
            Plugin.Log.LogInfo("This world's land is being made with Village near the start on, so a first "
                + Loc.T("village_name") + " is offered between " + Mathf.RoundToInt(Village.StartMinDistance) + " and "
                + Mathf.RoundToInt(Village.StartMaxDistance) + " metres from the start.");
        }
    }
}
