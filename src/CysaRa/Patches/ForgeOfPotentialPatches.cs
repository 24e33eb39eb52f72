using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Upgrades at the Forge of Potential: keep — a failed roll spends its
    // materials but the gear stays as it is; sure — holding a key pays several
    // times the idols for a roll that cannot fail; and a multiplier that can
    // lower the chance.
    [HarmonyPatch]
    internal static class ForgeOfPotentialPatches
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            SafeAccess.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel =
            SafeAccess.Call<Action<InventoryGui, bool>>(typeof(InventoryGui), "UpdateCraftingPanel");

        private static bool _sureAsked;
        private static ItemDrop.ItemData.SharedData _idol;
        private static float _chance;
        private static float _break;
        private static string _extraName;
        private static int _extra;
        private static int _idolsBefore;

        private static bool Keeps => Plugin.ForgeKeepsGear != null && Plugin.ForgeKeepsGear.Value;

        /// <summary>
        /// Clamped to 0 to 10; zero turns sure upgrades off.
        /// </summary>
        private static int SureTimes =>
            Plugin.ForgeSureIdols == null ? 0 : Mathf.Clamp(Plugin.ForgeSureIdols.Value, 0, 10);

        /// <summary>
        /// Clamped to 0.1 to 1, so the chance can be lowered but never raised.
        /// </summary>
        private static float ChanceScale =>
            Plugin.ForgeChanceMultiplier == null ? 1f : Mathf.Clamp(Plugin.ForgeChanceMultiplier.Value, 0.1f, 1f);

        // Off, a roll is the game's own.
        private static bool Active =>
            Keeps || SureTimes > 0 || ChanceScale < 0.999f;

        // A sure upgrade is asked for by holding the alternate place key, or
        // the left stick, as craft is pressed.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed)), HarmonyPrefix]
        private static void AskedForSure()
        {
            // Read at the press and cleared in Roll, so one press asks only one roll.
            _sureAsked = Keys.Button("AltPlace") || Keys.Button("JoyLStick");
        }

        // Runs after most other prefixes; the chances set here for the game's
        // own roll are put back in Settle.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static bool Roll(InventoryGui __instance, Player player)
        {
            // Cleared first so a sure request or extra idols from an earlier craft never carry
            // into this one.
            bool sureAsked = _sureAsked;
            _sureAsked = false;
            _idol = null;
            _extra = 0;
            _extraName = null;

            // Only the local player's own crafting at an upgrader with an idol resource is rolled
            // here; anything else is the game's.
            if (!Active || CraftRecipe == null || UpgradeItem == null || player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            Recipe recipe = CraftRecipe(__instance);
            ItemDrop.ItemData item = UpgradeItem(__instance);
            CraftingStation station = player.GetCurrentCraftingStation();
            if (recipe == null || item == null || station == null || !station.m_upgrader ||
                recipe.m_resources == null)
            {
                return true;
            }

            Piece.Requirement idolNeed = null;
            foreach (Piece.Requirement resource in recipe.m_resources)
            {
                if (resource != null && resource.m_upgraderResource && resource.m_resItem != null)
                {
                    idolNeed = resource;
                    break;
                }
            }

            if (idolNeed == null)
            {
                return true;
            }

            int targetQuality = item.m_quality + 1;
            bool free = player.NoCostCheat() ||
                        (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            if ((!free && !player.HaveRequirements(recipe, false, targetQuality, 1)) ||
                !player.GetInventory().ContainsItem(item))
            {
                return true;
            }

            ItemDrop.ItemData.SharedData idol = idolNeed.m_resItem.m_itemData.m_shared;
            bool sure = sureAsked && SureTimes > 0;

            // A sure upgrade needs all of its idols in hand before it starts.
            if (sure && !free)
            {
                int step = Mathf.Max(1, idolNeed.GetAmount(targetQuality));
                // The game takes one step of idols; the rest are taken in Settle. Example: a step
                // of 2 at times 3 needs 6 held, and 4 more are taken.
                int intended = step * SureTimes;
                int held = player.GetInventory().CountItems(idol.m_name);
                if (held < intended)
                {
                    player.Message(MessageHud.MessageType.Center,
                        Loc.T("missed_forge_sure_short", intended, Localization.instance.Localize(idol.m_name), held));
                    return false;
                }

                _extra = intended - step;
                _extraName = idol.m_name;
                _idolsBefore = held;
            }

            // A sure upgrade always wins; otherwise the scaled chance is rolled
            // here. A failed roll either keeps the gear, or goes to the game
            // with the break chance scaled to apply to the failure.
            bool win = sureAsked && SureTimes > 0
                ? true
                : UnityEngine.Random.value < Mathf.Clamp01(idol.m_upgradeChance * ChanceScale);

            if (!win && Keeps)
            {
                KeepIt(__instance, player, recipe, item, station, targetQuality, free);
                return false;
            }

            _idol = idol;
            _chance = idol.m_upgradeChance;
            _break = idol.m_breakChance;
            if (!win)
            {
                // The game only breaks after a failed roll, so the break chance is divided by the
                // fail chance to keep its overall rate. Example: 0.3 upgrade and 0.14 break gives
                // 0.2.
                idol.m_breakChance = Mathf.Clamp01(
                    _break / Mathf.Max(0.0001f, 1f - Mathf.Clamp01(_chance)));
            }

            // 2 and -1 force the game's own roll to the result chosen here.
            idol.m_upgradeChance = win ? 2f : -1f;
            if (sure)
            {
                Plugin.Detail("A sure upgrade at the Forge of Potential for " + item.m_shared.m_name +
                              " spends " + _extra + " more " + idol.m_name + ".");
            }

            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyFinalizer]
        private static Exception Settle(Exception __exception, Player player)
        {
            // Runs even on an exception, so the shared idol data is always put back.
            if (_idol != null)
            {
                _idol.m_upgradeChance = _chance;
                _idol.m_breakChance = _break;
                _idol = null;
            }

            if (_extra > 0 && __exception == null && player != null && _extraName != null &&
                player.GetInventory().CountItems(_extraName) < _idolsBefore)
            {
                try
                {
                    player.GetInventory().RemoveItem(_extraName, _extra);
                }
                catch (Exception e)
                {
                    Plugin.Detail("The extra idols for a sure upgrade could not be taken: " + e.Message);
                }
            }

            _extra = 0;
            _extraName = null;
            return __exception;
        }

        // Spend the materials and play the failure effect, with the item left
        // as it is rather than broken or lost.
        private static void KeepIt(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData item,
            CraftingStation station, int quality, bool free)
        {
            if (!free)
            {
                player.ConsumeResources(recipe.m_resources, quality, -1, 1);
            }

            player.Message(MessageHud.MessageType.Center,
                Loc.T("missed_forge_kept", Localization.instance.Localize(item.m_shared.m_name), item.m_quality));
            station.m_craftItemDoneFailEffects.Create(player.transform.position, Quaternion.identity);
            Plugin.Log.LogInfo("An upgrade at the Forge of Potential failed on " + item.m_shared.m_name +
                               " at level " + item.m_quality + ", and the gear was kept as it was.");

            // Refreshes the panel so the spent materials show at once.
            UpdateCraftingPanel?.Invoke(gui, false);
        }
    }
}
