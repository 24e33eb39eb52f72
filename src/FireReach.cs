using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // ---- The reach of a real hearth ---------------------------------------------------------
    //
    // In the game the warming of a fire is a heat area with a radius. This lets the local
    // player be warmed from further away, the ring grown by a multiplier; what warms someone
    // standing in it stays the game's own.
    [HarmonyPatch]
    internal static class FireReach
    {
        // The grown reach. 1 is the game's own hearth, kept by leaving the ring alone.
        internal static Synced<float> Multiplier;
        private const float Every = 0.2f;
        private static float _next;
        private static bool _warm;

        internal static float Reach
        {
            // Clamped to 1-5; with no option pack the reach is 1, which leaves the game's own
            // behaviour.
            get { return Multiplier == null ? 1f : Mathf.Clamp(Multiplier.Value, 1f, 5f); }
        }

        // Pure rule, for the editor test: whether a point is within a grown ring, the ring
        // growing from its centre.
        internal static bool Near(Vector3 at, Vector3 centre, float radius, float reach)
        {
            // At a reach of 1 or less nothing counts as near, because inside the original ring the
            // game already warms the player.
            if (radius <= 0f || reach <= 1f) return false;
            float grown = radius * reach;
            // Squared distances avoid a square root. A radius of 3 with reach 2 gives a ring of 6,
            // so a point 5 m away counts.
            return (at - centre).sqrMagnitude <= grown * grown;
        }

        // Run five times a second; looks for any active heat area whose grown ring holds the
        // point.
        private static bool Scan(Vector3 at, float reach)
        {
            List<IMonoUpdater> all = EffectArea.Instances;
            for (int i = 0; i < all.Count; i++)
            {
                // The shared list holds other updater types too; anything that is not an
                // EffectArea is skipped.
                EffectArea area = all[i] as EffectArea;
                if (area == null) continue;
                if ((area.m_type & EffectArea.Type.Heat) == 0) continue;
                if (!area.isActiveAndEnabled) continue;
                Vector3 scale = area.transform.lossyScale;
                float radius = area.GetRadius() *
                    Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                if (Near(at, area.transform.position, radius, reach)) return true;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static void WarmFromFurther(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            float reach = Reach;
            // The cached result is cleared so that raising the reach later does not warm from a
            // stale scan.
            if (reach <= 1f) { _warm = false; return; }
            if (Time.time >= _next)
            {
                // The scan runs at most every 0.2 s, and the result is reused for the frames in
                // between.
                _next = Time.time + Every;
                _warm = Scan(__instance.transform.position, reach);
            }
            // The game's own warming, as if standing by the fire.
            if (_warm) __instance.OnNearFire(__instance.transform.position);
        }
    }
}
