using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Stops automation refilling one station, and puts it back the same way,
    /// while hovering it and pressing the key. No item changes hands and nothing
    /// is added to the world; the state is a bool on the station's ZDO that every
    /// client sees, and that vanilla never writes, so nothing it does undoes it.
    /// </summary>
    [HarmonyPatch]
    internal static class StationPause
    {
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// The ZDO keeps this bool with the station, so the pause lasts over reloads and is seen by
        /// every client.
        /// </summary>
        private const string PausedKey = "MP_StationPaused";

        /// <summary>Whether a station's ZDO says to leave it alone.</summary>
        internal static bool Paused(ZNetView view) =>
            view != null && view.IsValid() && view.GetZDO().GetBool(PausedKey);

        /// <summary>Left unbound this does nothing and the hint is never shown.</summary>
        private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;

        /// <summary>
        /// The one crafting station under the cursor, or null. A fireplace counts
        /// only when it takes fuel, can be refilled and does not burn forever.
        /// </summary>
        internal static Component Station(GameObject hover)
        {
            if (hover == null)
                return null;
            var smelter = hover.GetComponentInParent<Smelter>();
            if (smelter != null)
                return smelter;
            var fire = hover.GetComponentInParent<Fireplace>();
            // A fireplace that burns forever, or that cannot be refilled, is not offered. This
            // matches the hover patch below.
            if (fire != null)
                return Pulls(fire) ? (Component)fire : null;
            var cooking = hover.GetComponentInParent<CookingStation>();
            if (cooking != null)
                return cooking;
            // Smelter is checked first. A hovered object with several of these components resolves
            // to the first match.
            return hover.GetComponentInParent<Fermenter>();
        }

        private static bool Pulls(Fireplace fire) =>
            fire.m_fuelItem != null && fire.m_canRefill && !fire.m_infiniteFuel;

        /// <summary>
        /// The category a station counts as, from its own component rather than its
        /// prefab name. Fireplace covers both the campfire and the hearth.
        /// </summary>
        private static string Kind(Component station, ZNetView view)
        {
            if (station is Fireplace)
                return "fires";
            if (station is CookingStation)
                return "cookingstation";
            if (station is Fermenter)
                return "fermenter";
            // Smelter-type stations are told apart by prefab, for example kiln from windmill.
            return Patches.StationFillPatches.KindOf(view);
        }

        /// <summary>A station with a known kind, built and owned, and automation on.</summary>
        internal static bool Counts(Component station, out ZNetView view)
        {
            view = station != null ? station.GetComponent<ZNetView>() : null;
            if (!StationAutomation.On || view == null || !view.IsValid())
                return false;
            // Only pieces a player built are counted. Fires and stations placed by the world are
            // never paused.
            var piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer() && Patches.StationFillPatches.KindListed(Kind(station, view));
        }

        private static string Hint(Component station)
        {
            ZNetView view;
            if (!Counts(station, out view))
                return "";
            var paused = Paused(view);
            var off = !StationRules.Allowed(station, view);
            var held = off ? "" : StationQueue.Hover(station, view);
            // A station with nothing to tell and no chest to draw from gets no extra lines.
            if (!paused && !off && held.Length == 0 && StationAutomation.Chests(station).Count == 0)
                return "";
            var text = (off ? "\n" + Loc.T("stchoice_hover_off") : "")
                + (paused ? "\n" + Loc.T("stations_paused") : "")
                + held;
            if (KeySet)
                text += "\n" + Loc.T(paused ? "stations_resume_hint" : "stations_pause_hint", Key.Value.ToString());
            return text + StationQueue.KeyHint(station);
        }

        private static void Add(Component station, ref string result)
        {
            // An empty vanilla hover means nothing is shown, so no lines are added to it.
            if (string.IsNullOrEmpty(result))
                return;
            result += Hint(station);
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre"), HarmonyPostfix]
        private static void SmelterOre(Smelter __instance, ref string __result) => Add(__instance, ref __result);

        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel"), HarmonyPostfix]
        private static void SmelterFuel(Smelter __instance, ref string __result) => Add(__instance, ref __result);

        [HarmonyPatch(typeof(Fireplace), "GetHoverText"), HarmonyPostfix]
        private static void Fire(Fireplace __instance, ref string __result)
        {
            if (Pulls(__instance))
                Add(__instance, ref __result);
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText"), HarmonyPostfix]
        private static void Cooking(CookingStation __instance, ref string __result) => Add(__instance, ref __result);

        [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch"), HarmonyPostfix]
        private static void CookingFuel(CookingStation __instance, ref string __result) => Add(__instance, ref __result);

        [HarmonyPatch(typeof(Fermenter), "GetHoverText"), HarmonyPostfix]
        private static void Fermenting(Fermenter __instance, ref string __result) => Add(__instance, ref __result);

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void PauseKey(Player __instance)
        {
            if (!StationAutomation.On || !KeySet || __instance != Player.m_localPlayer || !Shortcuts.Down(Key.Value))
                return;
            // Typing in a sign or a chat should not pause the fire you are reading.
            if (Ui.Busy() || (TextInput.instance != null && TextInput.IsVisible()))
                return;
            var station = Station(__instance.GetHoverObject());
            ZNetView view;
            if (!Counts(station, out view))
                return;
            // Inside a ward the player has no access to, the toggle is refused with the game's own
            // message.
            if (!PrivateArea.CheckAccess(station.transform.position, 0f, true, false))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }
            // Only the owner may write the ZDO. If the claim does not take hold this frame, the
            // key press does nothing.
            if (!view.IsOwner())
                view.ClaimOwnership();
            if (!view.IsOwner())
                return;
            // Each press flips the stored value, so the same key both pauses and resumes.
            var now = !Paused(view);
            view.GetZDO().Set(PausedKey, now);
            __instance.Message(MessageHud.MessageType.Center, Loc.T(now ? "stations_paused_now" : "stations_resumed_now"));
        }
    }
}
