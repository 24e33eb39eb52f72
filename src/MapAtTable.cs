/*
 * Gates the full world map behind standing near a map table. It does this with a prefix and a
 * postfix on Minimap.SetMapMode. The prefix lets the call through, changes it, or blocks it. When
 * a table is near, it can clear Game.m_noMap for the length of the call and record this in
 * Harmony's __state, and the postfix then sets it back to true. Table proximity comes from a scene
 * search cached for half a second. The "only at a table" message is throttled to once every two
 * seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The world map only opens at a map table, checked once the map key is seen.
    /// </summary>
    [HarmonyPatch]
    internal static class MapAtTable
    {
        /// <summary>Enough to cover standing at the rim of the table.</summary>
        private const float Reach = 8f;

        /// <summary>
        /// The result of the last table search, returned without searching again while it is under
        /// half a second old.
        /// </summary>
        private static bool _wasAtTable;

        internal static bool Gated
        {
            get { return Plugin.MapOnlyAtTables != null && Plugin.MapOnlyAtTables.Value; }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static bool OnlyAtTheTable(Minimap __instance, ref Minimap.MapMode mode, ref bool __state)
        {
            // __state starts false so that the postfix restores m_noMap only when this prefix
            // cleared it.
            __state = false;
            if (mode == Minimap.MapMode.Small && Gated && Game.m_noMap && !CarriedMap.Opening &&
                __instance != null && __instance.m_mode == Minimap.MapMode.None && MapKeyPressed() && AtTable())
            {
                // In no-map play, a fresh map key press at a table, while the map is closed, asks
                // for the small map; here it is turned into the large map.
                mode = Minimap.MapMode.Large;
                __state = true;
                Game.m_noMap = false;
                return true;
            }
            // Anything but a large-map request, gating being off, or a carried map opening runs
            // the game's code unchanged.
            if (mode != Minimap.MapMode.Large || !Gated || CarriedMap.Opening)
            {
                return true;
            }
            if (AtTable())
            {
                if (Game.m_noMap)
                {
                    // m_noMap is cleared only if it was set, so the postfix does not switch on a
                    // flag that was already off.
                    __state = true;
                    Game.m_noMap = false;
                }
                return true;
            }
            // At most once every two seconds, so a held key does not repeat the message.
            Player player = Player.m_localPlayer;
            if (player != null && Time.time - _toldAt > 2f)
            {
                _toldAt = Time.time;
                player.Message(MessageHud.MessageType.Center, Loc.T("carto_only_at_table"));
            }
            // Returning false skips SetMapMode, so the map stays in its current mode.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        private static void PutNoMapBack(bool __state)
        {
            // Puts back the no-map flag that the prefix cleared for this one call.
            if (__state)
            {
                Game.m_noMap = true;
            }
        }

        private static bool MapKeyPressed()
        {
            // A press is ignored while dead, or while the inventory, menu, console, text input or
            // chat has the keyboard.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                TextInput.IsVisible() || Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            return Keys.ButtonDown("Map") || Keys.ButtonDown("JoyMap");
        }

        internal static bool AtTable()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            // The search is repeated at most every half second.
            if (Time.time - _lookedAt < 0.5f)
            {
                return _wasAtTable;
            }
            _lookedAt = Time.time;
            _wasAtTable = false;
            // This searches the whole scene for tables. The half-second cache above limits how
            // often it runs.
            MapTable[] tables = Object.FindObjectsOfType<MapTable>();
            if (tables == null)
            {
                return false;
            }
            Vector3 at = player.transform.position;
            foreach (MapTable table in tables)
            {
                if (table != null && Vector3.Distance(table.transform.position, at) <= Reach)
                {
                    _wasAtTable = true;
                    break;
                }
            }
            return _wasAtTable;
        }

        /// <summary>
        /// Both start at -100 so that the first search and the first message are never held back by
        /// the time checks.
        /// </summary>
        private static float _lookedAt = -100f, _toldAt = -100f;
    }
}
