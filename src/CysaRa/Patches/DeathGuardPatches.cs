using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Finishing a death whose code throws.
    //
    // When Character.OnDeath throws (usually in another mod's patch), the creature would be
    // left standing with nothing to loot. For a creature that is not a player and whose
    // ZNetView this machine owns, the fault is logged once per prefab, the loot is dropped if
    // it was not dropped already (and the ragdoll's own drops are cleared so it is not paid
    // twice), and the creature is removed.
    //
    // Every step is guarded: this runs on the frame the creature died.
    [HarmonyPatch]
    internal static class DeathGuardPatches
    {
        // How far from the fallen body the loot rolls.
        private const float DropArea = 0.5f;

        // How many dying bodies are remembered at once before the memory is cleared.
        private const int MostRemembered = 256;

        // How many prefabs are named in the log, each once.
        private const int MostTold = 64;

        // ===== remembering =====

        // Drop lists whose loot has already been dropped during this death, and the ragdoll
        // each dying creature left behind.
        private static readonly HashSet<CharacterDrop> Paid = new HashSet<CharacterDrop>();
        /// <summary>
        /// Filled when a ragdoll is set up for a drop list; read and emptied when the death
        /// finishes.
        /// </summary>
        private static readonly Dictionary<CharacterDrop, Ragdoll> Bodies =
            new Dictionary<CharacterDrop, Ragdoll>();

        /// <summary>
        /// Runs first among prefixes, so the memory is clean before any other patch can drop loot.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void StartsDying(Character __instance)
        {
            // A death that never reached its finalizer leaves entries behind; past 256 everything
            // is dropped at once.
            if (Paid.Count > MostRemembered || Bodies.Count > MostRemembered)
            {
                Paid.Clear();
                Bodies.Clear();
            }

            // A character without a drop list keeps no memory, because there is nothing to
            // lose.
            CharacterDrop drop = __instance == null ? null : __instance.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // Clears what an earlier death of the same object left, so it does not count as
                // paid now.
                Paid.Remove(drop);
                Bodies.Remove(drop);
            }
        }

        // The ragdoll a dying creature leaves is noted, so its drops can be cleared if the loot
        // is paid here instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        private static void BodyFalls(Ragdoll __instance, CharacterDrop characterDrop)
        {
            // The prefix runs even if Setup throws, so the body is known either way.
            if (__instance != null && characterDrop != null) Bodies[characterDrop] = __instance;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        private static void BodyKeepsTheLoot(Ragdoll __instance, CharacterDrop characterDrop)
        {
            // A ragdoll that drops the items itself means the loot is taken care of.
            if (__instance != null && characterDrop != null && __instance.m_dropItems) Paid.Add(characterDrop);
        }

        // A drop list whose own OnDeath ran has dropped its loot, so a second roll would pay
        // twice.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static void LootWasDropped(CharacterDrop __instance)
        {
            // A postfix only runs when OnDeath returned, so loot counts as paid only after it was
            // rolled without a fault.
            if (__instance != null) Paid.Add(__instance);
        }

        // ===== reading the loot, and not dying with the fallen =====

        // A level effect whose character is not set gets the nearest Character among its
        // parents.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
        private static void KnowWhoseLevel(LevelEffects __instance)
        {
            // Only fills a missing owner; one that is set is never replaced.
            if (LevelOwner == null || __instance == null || LevelOwner(__instance) != null) return;
            LevelOwner(__instance) = __instance.GetComponentInParent<Character>();
        }

        // A finalizer, so it sees whatever OnDeath threw; returning null swallows the fault
        // once the death has been finished here.
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static Exception FinishDying(Character __instance, Exception __exception)
        {
            // The memory is taken out for every death, fault or not, so nothing lingers into the
            // next.
            CharacterDrop drop = __instance == null ? null : __instance.GetComponent<CharacterDrop>();
            bool paid = false;
            Ragdoll body = null;
            if (drop != null)
            {
                paid = Paid.Remove(drop);
                Bodies.TryGetValue(drop, out body);
                Bodies.Remove(drop);
            }

            // A clean death, or a player's, gets its exception back unchanged.
            if (__exception == null || __instance == null || __instance is Player) return __exception;

            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner may drop loot and destroy the creature; otherwise the fault is passed
            // on.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null) return __exception;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // Up to 64 prefabs are named, each once, so a broken mod cannot flood the log.
            if (Told.Count < MostTold && Told.Add(prefab))
            {
                Plugin.Log.LogWarning("A " + prefab + " tripped while dying, which would leave it standing with"
                    + " nothing to loot. CysaRa finished its death" + (paid ? "" : " and dropped what it carried")
                    + ". This is the fault it tripped on, and the mod named in it is the one to tell:\n" + __exception);
            }

            // Only when the loot has not already been dropped, by the drop list or the ragdoll.
            if (!paid && drop != null)
            {
                // The ragdoll is emptied first, so a body that drops later brings nothing twice.
                EmptyBody(body);
                Pay(__instance, drop);
            }

            try { ZNetScene.instance.Destroy(__instance.gameObject); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A " + prefab + " that tripped while dying could not be"
                    + " cleared away: " + e.Message);
                // If the creature cannot be removed, the fault is passed on instead of being
                // hidden.
                return __exception;
            }
            return null;
        }

        // The ragdoll's own drops are cleared, so the loot paid here is not dropped twice.
        private static void EmptyBody(Ragdoll body)
        {
            if (body == null) return;
            ZNetView view = body.GetComponent<ZNetView>();
            // A drop count of 0 leaves the ragdoll nothing to spawn.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(ZDOVars.s_drops, 0);
        }

        // Rolls the loot and drops it where the game would have put it. A drop list that
        // throws while it is rolled falls back to its plain entries.
        private static void Pay(Character fallen, CharacterDrop drop)
        {
            // A creature whose drops were turned off gets none here either.
            if (DropsEnabled != null && !DropsEnabled(drop)) return;

            List<KeyValuePair<GameObject, int>> drops;
            try { drops = drop.GenerateDropList(); }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("The loot roll tripped as well, so the plain drop list is used: " + e.Message);
                drops = Plain(drop);
            }

            var items = new List<KeyValuePair<GameObject, int>>();
            if (drops != null)
            {
                foreach (var item in drops)
                {
                    // Empty entries are skipped and an amount is capped at 1000.
                    if (item.Key != null && item.Value > 0)
                        items.Add(new KeyValuePair<GameObject, int>(item.Key, Mathf.Min(item.Value, 1000)));
                }
            }
            if (items.Count == 0) return;

            try
            {
                // The same spot the game uses: centre of the body plus the offset in the
                // creature's own space.
                Vector3 position = fallen.GetCenterPoint()
                    + fallen.transform.TransformVector(drop.m_spawnOffset);
                CharacterDrop.DropItems(items, position, DropArea, drop.m_cheated);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The loot of a creature that tripped while dying could not be dropped: "
                    + e.Message);
            }
        }

        private static List<KeyValuePair<GameObject, int>> Plain(CharacterDrop drop)
        {
            var list = new List<KeyValuePair<GameObject, int>>();
            if (drop.m_drops == null) return list;
            foreach (var item in drop.m_drops)
            {
                // Each entry drops with its own chance; Random.value between 0 and 1 is compared
                // to it.
                if (item == null || item.m_prefab == null || UnityEngine.Random.value > item.m_chance) continue;
                // The upper bound is exclusive, hence +1; a max below the min is raised to it, so
                // min 2 and max 1 gives always 2.
                int amount = UnityEngine.Random.Range(item.m_amountMin, Mathf.Max(item.m_amountMin, item.m_amountMax) + 1);
                if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(item.m_prefab, amount));
            }
            return list;
        }

        // Prefabs already named in the log.
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Missing fields are null; without m_dropsEnabled the drops are assumed to be on.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterDrop, bool> DropsEnabled =
            SafeAccess.FieldRef<CharacterDrop, bool>("m_dropsEnabled");
        private static readonly AccessTools.FieldRef<LevelEffects, Character> LevelOwner =
            SafeAccess.FieldRef<LevelEffects, Character>("m_character");
    }
}
