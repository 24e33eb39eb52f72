// Tame follow distance: how far back a tame that follows the player keeps (0 gives the distance back to the game's own); big tames, with the other switch on, keep their own size further back.
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class TameSpacing
    {
        /// <summary>"1 - Quality of Life/Tame follow distance", in metres; 0 is the game's own.</summary>
        internal static PlayerOption<float> Distance;
        /// <summary>"1 - Quality of Life/Big tames keep their distance".</summary>
        internal static PlayerOption<bool> BigKeepBack;

        private const float Most = 30f;

        /// <summary>The distance a follower is asked to keep, held within 0 to 30 m; 0 when unset.</summary>
        internal static float Wanted => Distance != null ? Mathf.Clamp(Distance.Value, 0f, Most) : 0f;

        // A follower of the local player's that is near enough stands still instead of closing in to the game's 3 m.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
        private static bool KeepBack(BaseAI __instance, GameObject go)
        {
            if (__instance == null || go == null || Player.m_localPlayer == null || go != Player.m_localPlayer.gameObject) return true;
            Character body = __instance.GetComponent<Character>();
            if (body == null || !body.IsTamed()) return true;
            float keep = Wanted;
            if (BigKeepBack != null && BigKeepBack.Value) keep = Mathf.Max(keep, body.GetRadius() * 2f + 3f);
            if (keep <= 0f) return true;
            float distance = Vector3.Distance(__instance.transform.position, go.transform.position);
            if (distance > keep) return true;
            __instance.StopMoving();
            return false;
        }
    }
}
