/*
 * The behaviour follows a synced mode string, compared against exact option texts. In the no-stump
 * mode, a Harmony prefix and postfix around TreeBase.SpawnLog hide the stump prefab and then put
 * it back. In the one-hit mode, a prefix on Destructible.RPC_Damage lowers a stump's stored health
 * before the hit lands. A stump is recognised by its prefab name.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What a felled tree leaves behind: by the synced mode, either no stump at all, or stumps
    /// that break in one hit.
    /// </summary>
    [HarmonyPatch]
    internal static class TreeStumps
    {
        internal static Synced<string> Mode;

        private const string OneHit = "Break in one hit";
        private const string None = "No stump";

        /// <summary>
        /// An unset mode reads as an empty string, which matches neither option, so both patches do
        /// nothing.
        /// </summary>
        private static string Current => Mode == null ? "" : Mode.Value ?? "";

        internal static bool NoStumps => Current == None;

        private static ZNetScene _scanned;

        private static bool IsStump(GameObject target)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || target == null)
                return false;
            // The stump-name set is rebuilt from every tree's stump prefab whenever
            // ZNetScene.instance is a different object from the last one scanned, and reused
            // otherwise.
            if (!ReferenceEquals(_scanned, scene))
            {
                _scanned = scene;
                Stumps.Clear();
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    TreeBase tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;
                    if (tree != null && tree.m_stubPrefab != null)
                        Stumps.Add(tree.m_stubPrefab.name);
                }
            }
            return Stumps.Contains(Utils.GetPrefabName(target));
        }

        /// <summary>
        /// With no stumps wanted, the tree's stump prefab is taken away for the duration of the
        /// game's own call; the postfix restores it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static void BeforeLog(TreeBase __instance, out GameObject __state)
        {
            __state = null;
            if (NoStumps && __instance != null && __instance.m_stubPrefab != null)
            {
                __state = __instance.m_stubPrefab;
                __instance.m_stubPrefab = null;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static void AfterLog(TreeBase __instance, GameObject __state)
        {
            if (__state != null && __instance != null)
                __instance.m_stubPrefab = __state;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static void SoftStump(Destructible __instance)
        {
            if (Current != OneHit || __instance == null)
                return;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !IsStump(__instance.gameObject))
                return;
            ZDO zdo = nview.GetZDO();
            // Stored health falls back to the prefab's m_health when none is saved. Lowering it to
            // 0.01 before the hit is applied lets any damage finish the stump, and the write is
            // skipped when health is already that low.
            if (zdo.GetFloat(ZDOVars.s_health, __instance.m_health) > 0.01f)
                zdo.Set(ZDOVars.s_health, 0.01f);
        }

        private static readonly HashSet<string> Stumps = new HashSet<string>(System.StringComparer.Ordinal);
    }
}
