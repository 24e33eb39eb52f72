using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Handles the bodies of the mod's own companions, who carry the
    // CysaRaCompanion group: the ragdoll's inherited velocity is cleared, the
    // companion's role is stored on it, a viking body is dressed, the body is lifted
    // slightly, and its colours are applied once the ragdoll starts.
    [HarmonyPatch]
    internal static class CompanionDeathPatches
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
        [HarmonyPostfix]
        private static void SettleCompanionBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) return;

            // Only the mod's own companions.
            if (__instance.m_group != "CysaRaCompanion") return;

            Rigidbody body = __instance.GetComponent<Rigidbody>();
            // The velocity is read only for the log line below.
            Vector3 carried = body != null ? body.linearVelocity : Vector3.zero;

            // The inherited velocity is cleared on the ragdoll's own ZDO, and the
            // companion's role is stored there for the body.
            ZNetView net = ragdoll.GetComponent<ZNetView>();
            if (net != null && net.IsValid() && net.GetZDO() != null)
            {
                // The initial velocity is set to zero, so the ragdoll does not keep the speed it
                // died with.
                net.GetZDO().Set(ZDOVars.s_initVel, Vector3.zero);

                // The role is written as an int; CompanionRole.Read takes the companion's own
                // ZNetView, not the ragdoll's.
                net.GetZDO().Set("MP_Role", (int)CompanionRole.Read(__instance.GetComponent<ZNetView>()));
            }

            // A viking body is dressed on its ragdoll.
            if (VikingBody.IsViking(__instance))
                VikingBody.DressRagdoll(__instance, ragdoll);

            // Lifts the body slightly above where it was created.
            const float settleLift = 0.3f;
            // A lift of 0.3 m, applied after the body is dressed.
            ragdoll.transform.position += Vector3.up * settleLift;

            Plugin.Log.LogInfo("Companion " + __instance.m_name + " died moving at " +
                               carried.magnitude.ToString("0.0") + " m/s (vertical " +
                               carried.y.ToString("0.0") + "); its body was set down in place.");
        }

        // Applies the companion's colours to its ragdoll once it starts.
        [HarmonyPatch(typeof(Ragdoll), "Start")]
        [HarmonyPostfix]
        private static void ColourCompanionBody(Ragdoll __instance)
        {
            CompanionLook.ApplyToRagdoll(__instance);
        }
    }
}
