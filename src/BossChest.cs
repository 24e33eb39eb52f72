using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// When a boss dies, the loot it drops is packed into chests beside it, 
    /// or into floating crates when it falls over water, instead of lying scattered on the ground.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class BossChest
    {
        // The chest the loot goes into on land.
        internal const string ChestName = "piece_chest_wood";

        // The floating crate the loot goes into over water.
        internal const string CrateName = "CargoCrate";

        // At most this many boxes are made for one boss's loot.
        internal const int MostBoxes = 4;

        // How far under the sea level the ground must lie for the spot to count as water.
        private const float DeepWater = 1f;

        // The distance between neighbouring boxes.
        private const float Apart = 1.4f;

        // Ragdolls remembered at once before the list is cleared.
        private const int MostWaiting = 64;

        /// <summary>
        /// Null until set up elsewhere; On reads it as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        // The dying boss whose drops are being spawned right now, or null.
        private static string _boss;

        // Items spawned while the boss's drops are being made (DropItems).
        private static List<ItemDrop> _caught;

        // Items spawned while a boss's Character.OnDeath runs.
        private static List<ItemDrop> _window;

        // Which boss that window belongs to.
        private static string _windowBoss;

        // Whether those went into a chest already together with the boss's drops.
        private static bool _packedInWindow;

        // Items from a boss's death window that were not packed yet, kept for its drops that come later.
        private static List<ItemDrop> _extras;

        // Whose, and since when
        private static string _extrasBoss;

        /// <summary>
        /// Compared against Time.time, so extras expire after ExtrasWait seconds of game time.
        /// </summary>
        private static float _extrasTime;

        // How long those wait for the boss's drops.
        private const float ExtrasWait = 60f;

        // ---- switch

        internal static bool On => Enabled != null && Enabled.Value;

        // The prefab name of the boss behind these drops, or null when it is no boss or is tamed.
        
        private static string BossOf(CharacterDrop drop)
        {
            // Only an untamed boss counts, so a tamed one drops loot the usual way.
            Character boss = drop != null ? drop.GetComponent<Character>() : null;
            if (boss == null || !boss.IsBoss() || boss.IsTamed()) { return null; }
            return Utils.GetPrefabName(boss.gameObject);
        }

        // ---- what a boss is, to spawn from

        // Marks the boss while its CharacterDrop.OnDeath runs.

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static void BossFalls(CharacterDrop __instance) { _boss = On ? BossOf(__instance) : null; }

        /// <summary>
        /// A finalizer rather than a postfix, so the mark is cleared even when OnDeath throws.
        /// </summary>
        [HarmonyLib.HarmonyFinalizer]
        [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static void BossFallen() { _boss = null; }

        // ---- a boss whose ragdoll drops the loot

        // The boss is remembered by the ragdoll's instance id at Setup, 
        // and marked again while that ragdoll spawns the loot.
        
        private static readonly Dictionary<int, string> Waiting = new Dictionary<int, string>();

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
        private static void BodyKeepsLoot(Ragdoll __instance, CharacterDrop characterDrop)
        {
            if (!On || __instance == null || !__instance.m_dropItems) { return; }

            string boss = BossOf(characterDrop);
            if (boss == null) { return; }
            // Clearing the whole map caps memory when ragdolls never reach SpawnLoot; a boss
            // forgotten this way drops its loot loose.
            if (Waiting.Count >= MostWaiting) { Waiting.Clear(); }
            Waiting[__instance.GetInstanceID()] = boss;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
        private static void BodyLetsGo(Ragdoll __instance)
        {
            // The entry is removed on first use, so a ragdoll spawning loot twice packs only the
            // first batch.
            if (__instance == null || !Waiting.TryGetValue(__instance.GetInstanceID(), out string boss)) { return; }
            Waiting.Remove(__instance.GetInstanceID());
            _boss = On ? boss : null;
        }

        [HarmonyLib.HarmonyFinalizer]
        [HarmonyLib.HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
        private static void BodyGone() { _boss = null; }

        // ---- the window around a boss's death

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
        private static void DeathStarts(Character __instance)
        {
            // Cleared first on every death, so a window left over from an earlier one never
            // catches this death's items.
            _window = null;
            _windowBoss = null;
            _packedInWindow = false;
            // Players, tamed bosses and non-bosses open no window, and their items are never
            // caught.
            if (!On || __instance == null || __instance.IsPlayer() || !__instance.IsBoss() || __instance.IsTamed()) { return; }

            _window = new List<ItemDrop>();
            _windowBoss = Utils.GetPrefabName(__instance.gameObject);
        }

        [HarmonyLib.HarmonyFinalizer]
        [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
        private static void DeathEnds(Character __instance)
        {
            // The window state is reset before anything can throw, so a failed pack never leaks
            // into the next boss's death.
            List<ItemDrop> caught = _window;
            string boss = _windowBoss;
            bool packedIn = _packedInWindow;
            _window = null;
            _windowBoss = null;
            _packedInWindow = false;
            if (caught == null || boss == null) { return; }

            // Items destroyed since they were caught read as null to Unity and are skipped.
            caught.RemoveAll(d => d == null);
            if (caught.Count == 0) { return; }
            // When the boss's drops were already packed inside this window, what came after them
            // is packed on its own; otherwise it is kept as extras for drops that may still come
            // from the ragdoll.
            if (packedIn)
            {
                try
                {
                    // Packed at the boss's position, or at the first item when the character is
                    // already gone.
                    Pack(boss, caught, __instance != null ? __instance.transform.position : caught[0].transform.position);
                }
                
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Boss loot in a chest: " + boss + "'s extra loot could not be packed, so it stays on the ground. " + e.Message);
                }
                return;
            }

            // Only one set of extras is kept at a time, so a second boss dying replaces the first
            // one's leftovers.
            _extras = caught;
            _extrasBoss = boss;
            _extrasTime = Time.time;
        }

        // ---- the boss's own drops

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void LootStarts() { _caught = _boss != null ? new List<ItemDrop>() : null; }

        // Runs after ItemDrop's Awake, last of the patches there, so the item is fully set up when it is kept.

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void Catch(ItemDrop __instance)
        {
            if (__instance == null) { return; }
            // Items made during DropItems go to that list first, so they are never counted twice
            // in the window as well.
            if (_caught != null) { _caught.Add(__instance); return; }
            if (_window != null) { _window.Add(__instance); }
        }
        
        // Moves whatever was caught of the boss's leftover loot onto the list the packing walks

        private static void TakeExtras(List<ItemDrop> caught, string boss)
        {
            // Window items are moved rather than copied, and the flag tells DeathEnds that later
            // items belong to a boss already packed.
            if (_window != null && _windowBoss == boss)
            {
                caught.AddRange(_window);
                _window.Clear();
                _packedInWindow = true;
            }
            // Extras older than ExtrasWait seconds, or from another boss, are dropped from the
            // list and stay on the ground.
            if (_extras != null && _extrasBoss == boss && Time.time - _extrasTime < ExtrasWait) { caught.AddRange(_extras); }
            _extras = null;
            _extrasBoss = null;
            caught.RemoveAll(d => d == null);
        }

        // Once DropItems has spawned every drop, the boss's loot is packed together with what was caught before.

        [HarmonyLib.HarmonyFinalizer]
        [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
        private static void LootLanded(Vector3 centerPos)
        {
            List<ItemDrop> caught = _caught;
            _caught = null;
            // _boss is still set here because the CharacterDrop and Ragdoll finalizers that clear
            // it run only after DropItems returns.
            if (caught == null || caught.Count == 0 || _boss == null) { return; }

            TakeExtras(caught, _boss);
            try
            {
                Pack(_boss, caught, centerPos);
            }
            
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss loot in a chest: " + _boss + "'s loot could not be packed, so it stays on the ground. " + e.Message);
            }
        }

        // Puts the spot on the ground beneath it; where that ground lies deeper than DeepWater under the sea, 
        // the spot is raised to just above the water and counts as water.

        internal static bool OverWater(Vector3 at, out Vector3 spot)
        {
            spot = at;
            if (ZoneSystem.instance == null) { return false; }
            // The solid height is searched from the spot itself; if none is found, the spot's own
            // height is kept.
            if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 2)) { spot.y = ground; }
            float sea = ZoneSystem.instance.m_waterLevel;
            
            // Example: with the sea at 30, ground at 28.9 counts as water and the crate goes to
            // 30.4; ground at 29 stays land.
            if (spot.y < sea - DeepWater) 
            {
                spot.y = sea + 0.4f;
                return true;
            }
            
            return false;
        }

        private static void Pack(string boss, List<ItemDrop> caught, Vector3 at)
        {
            if (ZNetScene.instance == null) { return; }

            bool water = OverWater(at, out Vector3 spot);
            string crateName = water ? CrateName : ChestName;
    
            GameObject prefab = ZNetScene.instance.GetPrefab(crateName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Boss loot in a chest: the game has no " + crateName + ", so " + boss + "'s loot stays on the ground.");
                return;
            }

            var boxes = new List<Container>(capacity: MostBoxes);
            int kept = 0;
            int left = 0;
            foreach (ItemDrop drop in caught)
            {
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { continue; }
                
                ZNetView view = drop.GetComponent<ZNetView>();
                // Only items this game owns are moved, since only the owner can destroy the
                // networked item; the rest are counted as left.
                if (view == null || !view.IsValid() || !view.IsOwner()) { left++; continue; }

                // The item data is cloned so that the box holds its own copy and destroying the
                // dropped item cannot touch it.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                Inventory inventory = Room(boxes, prefab, spot, water, item);
                if (inventory == null || !inventory.AddItem(item)) { left++; continue; }
                
                // The dropped item is destroyed only after AddItem succeeds, so a failed add never
                // loses it.
                view.Destroy();
                kept++;
            }

            // Saved once after all items are in, so each box's inventory is written to its
            // networked data.
            foreach (Container box in boxes) { SaveContainer?.Invoke(box); }

            if (kept == 0) { return; }
            string where = water ? boxes.Count + " floating crate(s)" : boxes.Count + " chest(s)";
            Plugin.Log.LogInfo("Boss loot in a chest: " + boss + " left " + kept + " thing(s) in " + where + " at "
                + spot.ToString("F0") + (left > 0 ? ", and " + left + " more stayed on the ground because the boxes were full or the loot belonged to another player's game" : "") + ".");
        }

        // The box the next thing goes into, and that box's inventory: the first of them that already has room for it, 
        // else (while fewer than MostBoxes are made) a new box made beside the others.
        
        // Null means there is none to be had, so what is left is left.

        private static Inventory Room(List<Container> boxes, GameObject prefab, Vector3 spot, bool water, ItemDrop.ItemData item)
        {
            foreach (Container box in boxes)
            {
                Inventory inventory = box.GetInventory();
                if (inventory != null && inventory.CanAddItem(item)) { return inventory; }
            }

            // Once MostBoxes exist and none has room, every remaining item stays on the ground.
            if (boxes.Count >= MostBoxes) { return null; }
            
            Container made = Make(prefab, Place(spot, boxes.Count, water));
            if (made == null) { return null; }
            
            boxes.Add(made);
            Inventory fresh = made.GetInventory();
            // A fresh box that still cannot take the item returns null, so that one item is left,
            // but the box stays for later items.
            return fresh != null && fresh.CanAddItem(item) ? fresh : null;
        }

        // Each further box a quarter turn around the first, spaced wider on water, 
        // and set down on the ground on land.

        private static Vector3 Place(Vector3 spot, int index, bool water)
        {
            if (index == 0) { return spot; }

            // A quarter turn in radians: box 1 sits at 90°, 2 at 180°, 3 at 270°, each Apart (1.4,
            // or 2.1 on water) from the first.
            float angle = index * 1.5707964f;
            Vector3 at = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Apart * (water ? 1.5f : 1f);
            // The ground is searched from one unit above, so the box sits on a slope rather than
            // inside it.
            if (!water && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at + Vector3.up, out float ground, 2)) { at.y = ground; }
            return at;
        }

        // Makes an empty box at the spot, marked as already holding its default items so none are added.

        private static Container Make(GameObject prefab, Vector3 at)
        {
            // A random yaw is used so that the boxes do not all face the same way.
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Container box = made != null ? made.GetComponent<Container>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            if (box == null || view == null || !view.IsValid() || box.GetInventory() == null)
            {
                if (made != null) { UnityEngine.Object.Destroy(made); }
                return null;
            }

            // Marking default items as added before emptying keeps the container from filling
            // itself with its own loot afterwards.
            view.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
            box.GetInventory().RemoveAll();
            return box;
        }

        // Container.Save, looked up by name; null when it cannot be found.
        
        private static readonly Action<Container> SaveContainer = SafeAccess.Call<Action<Container>>(typeof(Container), "Save", Type.EmptyTypes);
    }
}
