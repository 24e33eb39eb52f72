using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // ---- Torches that keep their own time ---------------------------------------------------
    //
    // Only torches, sconces, braziers, candles and lanterns of that kind. Campfires, cooking
    // pits and others are left completely alone.
    //
    // These are told when to burn by the game's notion of day and night. By default that
    // follows the game's own night; the host can set a different window of hours, and then a
    // torch follows the day fraction instead.
    //
    // 'In the dark' only, a torch is also lit whenever the current weather is always dark,
    // whatever the clock says.
    //
    // If the check below ever fails, it notices once and switches itself off until the game is
    // restarted.
    [HarmonyPatch]
    internal static class FireKeeping
    {
        // The options pack. 'Off' is exact vanilla.
        internal static Synced<string> TimedTorches;
        internal static Synced<bool> OvenFuel;
        // Torch-light runs from LightAt to OutAt, both in hours; the defaults are 18:00-06:00.
        // While the clock is at its default window the torches follow the game's own day and
        // night flags rather than the day fraction.
        internal static Synced<int> LightAt;
        internal static Synced<int> OutAt;
        internal const int DuskHour = 18;
        internal const int DawnHour = 6;

        private static bool _broken;

        internal static string ServerMode
        {
            // A missing option pack and a null value both read as "Off", so callers never see
            // null.
            get { return TimedTorches == null ? "Off" : (TimedTorches.Value ?? "Off"); }
        }

        internal static bool OvenForever()
        {
            return OvenFuel != null && OvenFuel.Value;
        }

        // Marks a fire the mod has put out itself. Kept on the fire's save data, so a relog
        // still knows which fires are only resting.
        private const string RestKey = "MP_TorchResting";

        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView =
            SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView =
            SafeAccess.FieldRef<CookingStation, ZNetView>("m_nview");

        // Whether a fire is timed, keyed off the instance id so the prefab name is not read on
        // every call; cleared when it grows past any realistic scene.
        private static readonly Dictionary<int, bool> TimedSeen = new Dictionary<int, bool>();

        internal static bool Resting(ZNetView view)
        {
            // False for a missing view, an invalid one, or a fire that was never marked; only the
            // mark stored on the fire's data makes it true.
            return view != null && view.IsValid() && view.GetZDO().GetBool(RestKey, false);
        }

        // Campfires and cooking pits stay out of this. A torch is meant to go out; the others
        // the player has decided to keep.
        internal static bool Timed(Fireplace fire)
        {
            if (fire == null) return false;
            int id = fire.GetInstanceID();
            bool cached;
            // The cache is keyed by instance id, so a new instance after a scene reload is
            // classified again rather than trusting an old id.
            if (TimedSeen.TryGetValue(id, out cached)) return cached;
            string name = Utils.GetPrefabName(fire.gameObject).ToLowerInvariant();
            bool timed = name.Contains("torch") || name.Contains("sconce") ||
                name.Contains("brazier") || name.Contains("jackoturnip") || name.Contains("candle");
            // Clearing everything at once costs only the name reads for fires seen again; ids are
            // not reused within a session, so a stale entry never gives a wrong answer.
            if (TimedSeen.Count > 4096) TimedSeen.Clear();
            TimedSeen[id] = timed;
            return timed;
        }

        // The torch-light window as the host chose it, read per fire so a change takes effect
        // the next time a torch is tended. Clamped so the window never reverses.
        internal static int LightHour { get { return Mathf.Clamp(LightAt != null ? LightAt.Value : DuskHour, 14, 22); } }
        /// <summary>
        /// Light is held to 14-22 and out to 2-10, so light always lies after out and the window
        /// always wraps past midnight.
        /// </summary>
        internal static int OutHour { get { return Mathf.Clamp(OutAt != null ? OutAt.Value : DawnHour, 2, 10); } }

        // Pure rule. True while a torch should be lit: the window runs from 'light' to 'out' in
        // hours and wraps past midnight.
        internal static bool NightByClock(float dayFraction, int lightHour, int outHour)
        {
            float hours = dayFraction * 24f;
            // Either side of midnight counts. With light 18 and out 6, a fraction of 0.8 is 19.2 h
            // and burns, 0.1 is 2.4 h and burns, and 0.5 is 12 h does not. Both ends are
            // inclusive.
            return hours >= lightHour || hours <= outHour;
        }

        // Pure rule: true while the mode says the torch should be burning right now.
        internal static bool BurnsAt(string mode, float dayFraction, bool alwaysDark,
            int lightHour, int outHour)
        {
            bool night = NightByClock(dayFraction, lightHour, outHour);
            // Any mode other than "In the dark" ignores the weather and follows the clock alone.
            if (mode == "In the dark") return night || alwaysDark;
            return night;
        }

        // While the window is the default, 'after the sun goes down' is the game's own
        // daylight flag; any other window runs on the day fraction alone.
        private static bool ShouldBurn(string mode)
        {
            // Answering true means KeepTime never puts a torch out before the environment exists.
            if (EnvMan.instance == null) return true; // can't tell; leave it alone
            int light = LightHour, outH = OutHour;
            if (light == DuskHour && outH == DawnHour)
            {
                // "In the dark" uses the broader not-daylight flag, so it lights through dusk and
                // dark weather as well as night.
                if (mode == "In the dark") return !EnvMan.IsDaylight();
                return EnvMan.IsNight();
            }
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            bool alwaysDark = env != null && env.m_alwaysDark;
            return BurnsAt(mode, EnvMan.instance.GetDayFraction(), alwaysDark, light, outH);
        }

        // Before Fireplace.UpdateFireplace, so the fire's state is settled before the game
        // updates it this pass.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static void KeepTime(Fireplace __instance)
        {
            if (_broken || FireView == null || __instance == null) return;
            try
            {
                ZNetView nview = FireView(__instance);
                // Only the owner of the fire's data writes to it, so clients do not fight over the
                // state.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                ZDO zdo = nview.GetZDO();

                // A fire that is no longer timed loses its mark and is lit again.
                bool resting = zdo.GetBool(RestKey, false);
                // A per-fire mode stored on the fire's data wins over the host's mode, which is
                // the fallback.
                string mode = TorchModes.ModeFor(zdo, ServerMode);
                if (mode == "Off" || !Timed(__instance))
                {
                    // Only fires the mod itself put out are relit here; a fire the player turned
                    // off carries no mark and stays as it is.
                    if (resting) { zdo.Set(RestKey, false); zdo.Set(ZDOVars.s_state, 1); }
                    return;
                }
                bool burn = ShouldBurn(mode);
                int state = zdo.GetInt(ZDOVars.s_state, 1);

                // Relighting needs the mark, so a torch the player put out by hand is never lit
                // again by the clock.
                if (burn && resting)
                {
                    // Back to lit by the mod.
                    zdo.Set(RestKey, false);
                    zdo.Set(ZDOVars.s_state, 1);
                }
                else if (!burn && !resting && state == 1)
                {
                    // Out for the night.
                    zdo.Set(RestKey, true);
                    zdo.Set(ZDOVars.s_state, 2);
                }
            }
            catch (Exception e)
            {
                // After one failure every later call returns at once, so a broken patch cannot
                // throw on every fire each frame.
                _broken = true;
                Plugin.Log.LogError("Timed torches tripped up and is off until the game restarts. " + e);
            }
        }

        // Using a resting torch that cannot be turned off tells the player why it is out.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static void WakeOnUse(Fireplace __instance, bool hold, bool __runOriginal)
        {
            // Acts only on a short press and only when no earlier prefix has skipped the original
            // interaction.
            if (hold || !__runOriginal || FireView == null || __instance == null) return;
            if (Resting(FireView(__instance)) && !__instance.m_canTurnOff)
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, Loc.T("qol_torch_resting"));
            }
        }

        // An oven that is meant to keep burning has its fuel topped up to the maximum, so it is
        // never used up. Only stations that use fuel are touched.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static void OvenStaysLit(CookingStation __instance)
        {
            if (!OvenForever() || CookView == null || __instance == null) return;
            // Without this check a station that uses no fuel would have a fuel value written onto
            // it.
            if (!__instance.m_useFuel) return;
            ZNetView nview = CookView(__instance);
            // Only the owner tops up, which avoids competing writes from several clients.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            // It writes only when below the maximum, so a full oven produces no network change.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
                zdo.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
        }
    }
}
