/*
 * Runs owner-side patches on networked objects. Before each fireplace update, the owner of a
 * torch-like fire compares its time-of-day mode with the sky and switches the shared state between
 * lit and resting, setting a flag of its own. Before each cooking update, a fuel-using station's
 * fuel is raised to its maximum when the synced option is on. A further patch shows a message when
 * a resting fire that cannot be turned off is used. Any exception in the torch patch turns that
 * patch off for the rest of the session.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// Torches that burn by the time of day, and cooking stations that keep their fuel.
    ///
    /// Timed torches: the owner of a torch-like fire sets it resting when it should
    /// not burn under the chosen mode and lights it again when it should.
    ///
    /// Fed ovens: a cooking station that uses fuel is topped up to its maximum before
    /// every cooking tick.
    /// </summary>
    [HarmonyPatch]
    internal static class FireKeeping
    {
        /// <summary>
        /// Synced settings that may be null; the getters below then read them as "Off" and false.
        /// </summary>
        internal static Synced<string> TimedTorches;
        internal static Synced<bool> OvenFuel;

        /// <summary>
        /// Marks fires that this rule put out, so only those are relit later.
        /// </summary>
        private const string RestKey = "MP_TorchResting";
        private const int StateLit = 1;
        private const int StateResting = 2;
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView =
            SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView =
            SafeAccess.FieldRef<CookingStation, ZNetView>("m_nview");
        /// <summary>
        /// Per-instance cache of the prefab-name check, so each fire's name is lowercased and
        /// searched once; it is emptied wholesale once it passes 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> TimedSeen = new Dictionary<int, bool>();

        private static bool _broken;

        internal static string ServerMode => TimedTorches?.Value ?? "Off";
        internal static bool OvenForever() => OvenFuel != null && OvenFuel.Value;

        internal static bool Resting(ZNetView view) =>
            view != null && view.IsValid() && view.GetZDO().GetBool(RestKey, false);

        internal static bool Timed(Fireplace fire)
        {
            if (fire == null) return false;
            var id = fire.GetInstanceID();
            if (TimedSeen.TryGetValue(id, out var known)) return known;
            // Matches by substring: a prefab named "piece_groundtorch_wood" contains "torch" and
            // counts as timed.
            var name = Utils.GetPrefabName(fire.gameObject).ToLowerInvariant();
            var result = name.Contains("torch") || name.Contains("sconce") ||
                         name.Contains("brazier") || name.Contains("jackoturnip") || name.Contains("candle");
            if (TimedSeen.Count > 4096) TimedSeen.Clear();
            TimedSeen[id] = result;
            return result;
        }

        private static bool ShouldBurn(string mode)
        {
            // No sky to read: burn rather than douse.
            if (EnvMan.instance == null) return true;
            // "In the dark" burns whenever it is not daylight; any other mode burns only when
            // IsNight is true.
            return mode == "In the dark" ? !EnvMan.IsDaylight() : EnvMan.IsNight();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static void KeepTime(Fireplace __instance)
        {
            if (_broken || FireView == null || __instance == null) return;
            try
            {
                var nview = FireView.Invoke(__instance);
                // Only the owner writes to the object's data; other clients see the result through
                // it.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var zdo = nview.GetZDO();
                var resting = zdo.GetBool(RestKey, false);
                // A per-object mode comes from TorchModes, with the synced server mode as the
                // fallback.
                var mode = TorchModes.ModeFor(zdo, ServerMode);

                if (mode == "Off" || !Timed(__instance))
                {
                    // Never strand a torch asleep because the rule went away.
                    if (resting)
                    {
                        zdo.Set(RestKey, false);
                        zdo.Set(ZDOVars.s_state, StateLit);
                    }
                    return;
                }

                var want = ShouldBurn(mode);
                // A resting fire is relit when it should burn. A fire is put to rest only while
                // its state reads lit (1, or unset), so fires that are out for other reasons never
                // get the flag and are never relit here.
                if (want && resting)
                {
                    zdo.Set(RestKey, false);
                    zdo.Set(ZDOVars.s_state, StateLit);
                }
                else if (!want && !resting && zdo.GetInt(ZDOVars.s_state, StateLit) == StateLit)
                {
                    zdo.Set(RestKey, true);
                    zdo.Set(ZDOVars.s_state, StateResting);
                }
            }
            catch (System.Exception e)
            {
                // Once set, the check at the top of KeepTime skips all later calls.
                _broken = true;
                Plugin.Log.LogError("Timed torches tripped up and is off until the game restarts. " + e);
            }
        }

        /// <summary>
        /// Tells the player when a resting torch that cannot be turned off is used.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static void WakeOnUse(Fireplace __instance, bool hold, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix has cancelled the interaction, so no
            // message is shown.
            if (hold || !__runOriginal || FireView == null || __instance == null) return;
            if (!Resting(FireView.Invoke(__instance))) return;
            // Fires that can be turned off keep the normal interaction with no message.
            if (__instance.m_canTurnOff) return;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Loc.T("qol_torch_resting"));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static void OvenStaysLit(CookingStation __instance)
        {
            // Applies only to fuel-using stations, and only when the setting is on.
            if (!OvenForever() || CookView == null || __instance == null || !__instance.m_useFuel) return;
            var nview = CookView.Invoke(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            // Raises fuel to the maximum: with a maximum of 10 and 3.5 stored, it is set to 10,
            // while values at or above the maximum are left as they are.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
                zdo.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
        }
    }
}
