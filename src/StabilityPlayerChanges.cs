using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix unsaved player changes writes down what players' games sent to the server.
    ///
    /// An object that arrives from a player's game is marked for the next world save, so the
    /// change is not lost when the world saves from the server's own copy.
    /// </summary>
    [HarmonyPatch]
    internal static class StabilityPlayerChanges
    {
        internal static int Marked;
        internal static int MarkedSinceSave;
        internal static int Portals;

        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.PlayerChanges) && StabilityFixes.Server; }
        }

        /// <summary>
        /// Marks a persistent object that came out of the game's messages for the next world save.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        private static void MarkForSave(ZDO __instance)
        {
            // Only persistent objects are marked, and only on the server.
            if (__instance == null || !__instance.Persistent || !Applies) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            try
            {
                // Marking the sector is what puts the object into the next world save.
                man.SetDirtySector(__instance);
                Marked++;
                MarkedSinceSave++;
                // A changed portal also marks the game's portal list.
                Game game = Game.instance;
                // A portal is recognised by its prefab hash being in the game's portal prefab
                // list.
                if (game != null && game.PortalPrefabHash.Contains(__instance.GetPrefab()))
                {
                    man.SetDirtyPortals();
                    Portals++;
                }
            }
            catch (System.Exception error)
            {
                StabilityFixes.WarnOnce("player_changes", "Fix unsaved " +
                    "player changes could not mark a change for the next save, so this one is saved " +
                    "the game's way: " + error.Message);
            }
        }
        /// <summary>
        /// Says on the next world save how many of its changes came from players' games.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static void Saved()
        {
            if (MarkedSinceSave > 0 && Applies)
                Plugin.Detail("This world save also writes " + MarkedSinceSave + " change(s) that came from " +
                    "players' games, which the game would have left for later.");
            // The count is reset even when the fix is off, so it never carries over to a later
            // save.
            MarkedSinceSave = 0;
        }
    }
}
