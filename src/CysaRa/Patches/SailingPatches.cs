using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Sailing: the seams into the game's ship code. <see cref="Content.Sailing"/> holds the rules; what is
    /// here remembers each ship's handling, applies it every physics tick, scales the sail force, routes the
    /// ship's wind through <see cref="Content.Sailing"/> and runs the sea serpent alert.
    /// </summary>
    [HarmonyPatch]
    internal static class SailingPatches
    {
        private static bool _alertBroke;

        /// <summary>
        /// When a ship wakes, its original handling is remembered for the sailing rules and the sails.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void RememberHandling(Ship __instance)
        {
            Content.Sailing.Remember(__instance);
            Content.ClearSails.Remember(__instance);
        }

        /// <summary>
        /// Every physics tick, before the game computes the sail and rudder forces, the ship's handling is applied.
        /// </summary>
        /// <param name="__state">The timing start, checked after the original method.</param>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void ApplyHandling(Ship __instance, out long __state)
        {
            // The timing start travels in the state so the postfix can close it after the game's
            // method.
            __state = Timing.Begin();
            Content.Sailing.ApplyHandling(__instance);
        }

        /// <summary>
        /// Nothing is changed here - only the account is closed: this whole tick, the game's method with
        /// our patches inside it, counts on its own line.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void HandlingDone(long __state)
        {
            // A start of 0 means timing did not begin, so nothing is checked.
            if (__state != 0L)
            {
                Timing.Check(__state, "the game's Ship.CustomFixedUpdate, the sail and rudder forces, with the CysaRa sailing patches inside it");
            }
        }

        /// <summary>
        /// Sail speed: multiplies the force the game computed by the ship's sail push.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void SailSpeed(Ship __instance, ref Vector3 __result)
        {
            // A push of 1 leaves the force as the game computed it; 1.5 raises it by half.
            __result = __result * Content.Sailing.SailPush(__instance);
        }

        /// <summary>
        /// Sea serpent alert, ticked after the local player's Update. Its failures are caught and logged once
        /// so they never take the player's Update down with them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void SeaSerpentWatch(Player __instance)
        {
            long total = Timing.Begin();
            try
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                // The alert fails at most once per log, and the flag keeps the error from being
                // logged each frame.
                try { Content.SeaSerpentAlert.Tick(); } catch (Exception ex) { if (!_alertBroke) { _alertBroke = true; Plugin.Log.LogError("Sea serpent alert tripped up. " + ex); } }
            }
            finally { Timing.Add(SeaSerpentWatchTiming, total); }
        }

        private static readonly int SeaSerpentWatchTiming = Timing.Part("The sea serpent watch after Player.Update");

        /// <summary>
        /// In the ship methods that read the wind, each <see cref="EnvMan.GetWindDir"/> call is replaced by
        /// <see cref="Content.Sailing.WindFor"/> with the ship on the stack. When Forsaken Ascension is
        /// installed, the sail force is left to it.
        /// </summary>
        [HarmonyPatch]
        private static class ShipWind
        {
            private const string AscensionGuid = "thema.forsakenascension";
            private static bool Prepare(MethodBase original)
            {
                // Only GetSailForce is skipped when that add-on is present; the other wind methods
                // are still patched.
                if (original == null || original.Name != "GetSailForce" || Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey(AscensionGuid))
                {
                    return true;
                }
                Plugin.Log.LogInfo("Forsaken Ascension is installed and steers the wind on sails itself, so CysaRa leaves the sail force wind to it. The rest of CysaRa sailing works.");
                return false;
            }
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Ship), "GetSailForce");
                yield return AccessTools.Method(typeof(Ship), "GetWindAngleFactor");
                yield return AccessTools.Method(typeof(Ship), "GetWindAngle");
                yield return AccessTools.Method(typeof(Ship), "UpdateSail");
            }
            private static readonly MethodInfo GetWindDir = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.GetWindDir));
            private static readonly MethodInfo WindFor = AccessTools.Method(typeof(Content.Sailing), nameof(Content.Sailing.WindFor));

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(GetWindDir))
                    {
                        // The ship is loaded first so WindFor receives it as its argument in place
                        // of the removed call.
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        CodeInstruction answer = new CodeInstruction(OpCodes.Call, WindFor);
                        // Labels and blocks move to the new call so jumps and exception regions
                        // that pointed at the old call still land here.
                        answer.labels.AddRange(instruction.labels);
                        answer.blocks.AddRange(instruction.blocks);
                        yield return answer;
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Widens the camera's boat distance while the local player steers a ship or sits in a ship's seat,
    /// for the duration of the camera update, and restores the game's limits afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class SailingZoomPatches
    {
        /// <summary>Everything the two patches changed the camera's limits into, back on their way out.</summary>
        private struct Saved
        {
            public bool Changed;
            public float Max;
            public float MaxBoat;
        }

        // Player.m_attachPoint is private in the game and is reached in one place, here.
        private static readonly AccessTools.FieldRef<Player, Transform> AttachPoint =
            SafeAccess.FieldRef<Player, Transform>("m_attachPoint");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void Widen(GameCamera __instance, out Saved __state)
        {
            // A default state leaves Changed false, so the postfix restores nothing when the
            // prefix bailed early.
            __state = default;
            if (__instance == null || Plugin.SailingZoomOut == null)
            {
                return;
            }
            // The setting is clamped to 1..3 so a value of 10 widens at most threefold.
            float factor = Mathf.Clamp(Plugin.SailingZoomOut.Value, 1f, 3f);
            // A factor of 1.0 leaves the game untouched, as do the free camera and the build camera.
            if (factor <= 1.001f || GameCamera.InFreeFly() || Content.BuildCamera.Active)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            bool sailing = player.GetControlledShip() != null;
            // The seat check only runs when the player is not steering, since steering already
            // uses the boat distance.
            bool shipSeat = !sailing && OnShipSeat(player);
            if (!sailing && !shipSeat)
            {
                return;
            }
            __state.Changed = true;
            __state.Max = __instance.m_maxDistance;
            __state.MaxBoat = __instance.m_maxDistanceBoat;
            // A boat distance of 20 with a factor of 2 becomes 40 for this one camera update.
            __instance.m_maxDistanceBoat = __state.MaxBoat * factor;
            if (shipSeat)
            {
                // A seated passenger uses the normal distance, so it is raised from the larger of
                // the two limits; 6 and 20 with factor 2 give 40.
                __instance.m_maxDistance = Mathf.Max(__state.Max, __state.MaxBoat) * factor;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void Restore(GameCamera __instance, Saved __state)
        {
            // Only limits the prefix actually changed are put back, leaving the game's own values
            // intact otherwise.
            if (!__state.Changed || __instance == null)
            {
                return;
            }
            __instance.m_maxDistance = __state.Max;
            __instance.m_maxDistanceBoat = __state.MaxBoat;
        }

        /// <summary>
        /// True only when the player is attached and the attach point belongs to a <see cref="Ship"/>.
        /// </summary>
        private static bool OnShipSeat(Player player)
        {
            // When the private field could not be reached, seats are never treated as ship seats.
            if (AttachPoint == null || !player.IsAttached())
            {
                return false;
            }
            Transform seat = AttachPoint(player);
            // The seat may sit deep inside the ship's hierarchy, so the search walks its parents.
            return seat != null && seat.GetComponentInParent<Ship>() != null;
        }
    }
}
