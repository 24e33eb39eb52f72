using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Keeps companions saved with the world, and drops what a companion carried when its ZDO
    /// is removed without it having been dismissed.
    internal static class CompanionKeep
    {
        /// Counts how often a companion's ZDO had to be marked persistent.
        internal const string KeptKey = "MP_Kept";

        /// Prefab hashes of everything a companion is, worked out once.
        private static HashSet<int> _hashes;

        private static HashSet<int> Hashes
        {
            get
            {
                // The set is built on first use from CompanionDismiss.Prefabs, and later changes
                // to that list are not picked up.
                if (_hashes == null)
                {
                    _hashes = new HashSet<int>();
                    foreach (var prefab in CompanionDismiss.Prefabs)
                    {
                        _hashes.Add(prefab.GetStableHashCode());
                    }
                }

                return _hashes;
            }
        }

        internal static bool IsCompanion(ZDO zdo)
        {
            return zdo != null && Hashes.Contains(zdo.GetPrefab());
        }

        /// Marks a prefab's view persistent, so every instance built from it is saved with the
        /// world.
        internal static void MakePersistent(GameObject prefab, string what)
        {
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            // A prefab that is missing, has no ZNetView or is already persistent is left alone, so
            // each prefab is logged at most once.
            if (view == null || view.m_persistent)
            {
                return;
            }

            view.m_persistent = true;
            Plugin.Log.LogInfo($"The {what} is now saved with the world, so it stays where it was left when its owner goes away (the body it was built from was not saved).");
        }

        /// Marks a live companion's ZDO persistent when this client owns it and it was not yet.
        internal static void Keep(ZNetView view, Character character)
        {
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the owner writes the ZDO, so other clients leave Persistent and the counter
            // alone.
            if (zdo == null || !view.IsOwner() || zdo.Persistent)
            {
                return;
            }

            zdo.Persistent = true;
            // The counter rises on every change from not persistent to persistent, so a value
            // above 1 means the flag was lost more than once.
            zdo.Set(KeptKey, zdo.GetInt(KeptKey, 0) + 1);
            Plugin.Log.LogInfo($"Companion {(character != null ? character.m_name : "?")} was not being saved with the world; it is now, so it stays put when you go away.");
        }

        /// Marks a ZDO this mod is about to destroy on purpose, so its removal drops nothing.
        internal static void Release(ZDO zdo)
        {
            if (zdo != null)
            {
                Released.Add(zdo.m_uid);
            }
        }

        private static readonly HashSet<ZDOID> Released = new HashSet<ZDOID>();

        /// The game's record of ZDOs that were already destroyed.
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, long>> DeadZdos
            = SafeAccess.FieldRef<ZDOMan, Dictionary<ZDOID, long>>("m_deadZDOs");

        internal static void Rescue(ZDOMan man, ZDO zdo)
        {
            // A released ZDO is taken out of the set in the same check, so each Release lets only
            // one removal pass without a drop.
            if (DeadZdos == null || !IsCompanion(zdo)
                || zdo.GetInt("MP_FactionSide", 0) != 0 || !zdo.IsOwner()
                || Released.Remove(zdo.m_uid))
            {
                return;
            }

            // A ZDO the game already counts as destroyed is left alone.
            var dead = man != null ? DeadZdos(man) : null;
            // A uid already in the dead list is skipped, so a second removal of it does not drop
            // the items again.
            if (dead != null && dead.ContainsKey(zdo.m_uid))
            {
                return;
            }

            var position = zdo.GetPosition();
            var dropped = 0;
            var saved = zdo.GetByteArray(ZDOVars.s_items);
            // Both the stored inventory and the worn gear are dropped, and each is skipped when it
            // is empty.
            if (saved != null && saved.Length > 0)
            {
                dropped += DropSaved(new ZPackage(saved), position);
            }

            var worn = zdo.GetString("MP_Worn", string.Empty);
            if (!string.IsNullOrEmpty(worn))
            {
                dropped += DropSaved(new ZPackage(worn), position);
            }

            Plugin.Log.LogWarning($"Companion {zdo.GetString("MP_CompanionName", "?")} of {CompanionDismiss.OwnerOf(zdo)} was removed without being dismissed; left {dropped} stack(s) it had on the ground at {position.ToString("F0")}.");
        }

        /// Drops the items packed in a saved text on the ground and returns how many stacks
        /// were dropped.
        internal static int DropPacked(string text, Vector3 position)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            ZPackage package;
            // A text that cannot be read logs a warning and returns 0 instead of throwing.
            try
            {
                package = new ZPackage(text);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read a fallen companion's things: {ex.Message}");
                return 0;
            }

            return DropSaved(package, position);
        }

        private static int DropSaved(ZPackage pkg, Vector3 position)
        {
            // The 8 by 8 inventory only holds the loaded items for the time they take to be
            // dropped.
            var inventory = new Inventory("rescue", null, 8, 8);
            try
            {
                inventory.Load(pkg);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read a removed companion's things: {ex.Message}");
                return 0;
            }

            var dropped = 0;
            foreach (var item in inventory.GetAllItems())
            {
                // Stacks without shared data are skipped and are not counted in the number
                // returned.
                if (item?.m_shared == null)
                {
                    continue;
                }

                CompanionGear.Drop(item, position);
                dropped++;
            }

            return dropped;
        }

    }

    [HarmonyPatch]
    internal static class CompanionKeepPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "DestroyZDO")]
        private static void DropBeforeRemoval(ZDOMan __instance, ZDO zdo)
        {
            // Any exception is logged and swallowed, so a failed check never stops the game's own
            // DestroyZDO.
            try
            {
                CompanionKeep.Rescue(__instance, zdo);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Companion removal check failed: {ex.Message}");
            }
        }
    }
}
