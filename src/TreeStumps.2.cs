using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Chopped trees come down as they always did: the log on the ground, the wood, the chance at a seed. Only the stump
    // the tree leaves behind is now a choice.
    [HarmonyPatch]
    internal static class TreeStumps
    {
        internal static Synced<string> Mode;
        private const string OneHit = "Break in one hit";
        private const string None = "No stump";

        /// <summary>
        /// A null Mode or null value reads as empty, which matches neither choice, so stumps stay
        /// as they always were.
        /// </summary>
        private static string Current => Mode == null ? "" : Mode.Value ?? "";
        internal static bool NoStumps => Current == None;

        private static readonly HashSet<string> Stumps = new HashSet<string>(StringComparer.Ordinal);
        private static ZNetScene _scanned;

        private static bool IsStump(GameObject target)
        {
            var scene = ZNetScene.instance;
            if (scene == null || target == null) return false;
            // The stump name set is rebuilt whenever the scene instance changes, since a new scene
            // brings a new prefab list.
            if (_scanned != scene)
            {
                _scanned = scene;
                Stumps.Clear();
                foreach (var prefab in scene.m_prefabs)
                {
                    var tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;
                    if (tree != null && tree.m_stubPrefab != null) Stumps.Add(tree.m_stubPrefab.name);
                }
            }
            // Spawned stumps carry a clone suffix on their name, so they are matched by prefab
            // name.
            return Stumps.Contains(Utils.GetPrefabName(target));
        }

        // OneHit drops a stump's health to a sliver before the hit lands, so any blow breaks it.
        // Every destructible shares RPC_Damage, hence the stump check; only the owner writes the health.
        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        private static void SoftStump(Destructible __instance)
        {
            if (Current != OneHit || __instance == null) return;
            var opImpact = __instance.GetComponent<ZNetView>();
            if (opImpact == null || !opImpact.IsValid() || !opImpact.IsOwner()) return;
            if (!IsStump(__instance.gameObject)) return;
            var zdo = opImpact.GetZDO();
            // The stored health falls back to the prefab's health when none is saved; stumps
            // already at or below the sliver are left alone.
            if (zdo.GetFloat(ZDOVars.s_health, __instance.m_health) > 0.01f) zdo.Set(ZDOVars.s_health, 0.01f);
        }

        /// <summary>
        /// The stub prefab is cleared only for the length of SpawnLog, so every other use of the
        /// field still sees the stump.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(TreeBase), nameof(TreeBase.SpawnLog))]
        private static void BeforeLog(TreeBase __instance, out GameObject __state)
        {
            __state = null;
            if (NoStumps && __instance != null && __instance.m_stubPrefab != null)
            {
                // The prefab is kept in Harmony state so the postfix can put it back on this same
                // tree.
                __state = __instance.m_stubPrefab;
                __instance.m_stubPrefab = null;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TreeBase), nameof(TreeBase.SpawnLog))]
        private static void AfterLog(TreeBase __instance, GameObject __state)
        {
            if (__state != null && __instance != null) __instance.m_stubPrefab = __state;
        }
    }
}
