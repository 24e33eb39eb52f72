using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Patches
{
    /// <summary>
    /// Upgrade levels past the game's own cap: the station level such an
    /// upgrade asks for, what the crafting panel shows for it, and the spawn
    /// command reaching those levels.
    /// </summary>
    [HarmonyPatch]
    internal static class GearUpgradePatches
    {
        /// <summary>
        /// The selected recipe in the crafting panel, read by reflection.
        /// </summary>
        private static readonly FieldInfo SelectedField =
            AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        /// <summary>
        /// Looked up from the runtime type of the first selected recipe. Missing properties stay
        /// null, and the panel is then never changed.
        /// </summary>
        private static PropertyInfo _recipeField;
        private static PropertyInfo _itemField;
        /// <summary>
        /// Set even when the lookup fails, so it is not retried on every panel update.
        /// </summary>
        private static bool _pairLooked;
        /// <summary>
        /// Non-zero only between the TryRunCommand prefix and its postfix.
        /// </summary>
        private static int _askedOfTheConsole;
        /// <summary>
        /// The Time.time before which Told stays silent.
        /// </summary>
        private static float _nextWord;

        /// <summary>
        /// Past the game's own maximum quality, the station level a recipe
        /// asks for is held at the last level the game would ask for, or at
        /// the level of the station here if that is lower.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static void StationLevelStopsAtTheGamesCap(Recipe __instance, int quality, ref int __result)
        {
            int capped = Capped(__instance, quality, __result);
            // The level is only ever lowered here, never raised.
            if (capped < __result)
            {
                Told(__instance, quality, __result, capped);
                __result = capped;
            }
        }

        /// <summary>What a station is asked of at a quality, where the game's own limit is lifted.</summary>
        private static int Capped(Recipe recipe, int quality, int asked)
        {
            if (Plugin.ExtraUpgradeLevels == null || Plugin.ExtraUpgradeLevels.Value <= 0) return asked;
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null) return asked;
            int max = ItemTuning.GameMaxQuality(recipe.m_item.m_itemData.m_shared);
            // Items with a max quality of 1 or less, and qualities within the game's cap, keep
            // what the game asks.
            if (max <= 1 || quality <= max) return asked;
            // Example: m_minStationLevel 2 with a max quality of 4 gives a ceiling of 5, the level
            // the game asks at quality 4. A station here at level 3 lowers the ceiling to 3.
            int ceiling = Mathf.Max(1, recipe.m_minStationLevel) + max - 1;
            int station = StationLevelHere(recipe);
            // A station level of 0 means none was found, so the ceiling is kept.
            if (station > 0 && station < ceiling) ceiling = station;
            return Mathf.Min(asked, ceiling);
        }

        /// <summary>
        /// The station level the crafting panel shows for the selected upgrade
        /// is written back from the capped level, and its colour is set back to
        /// the normal one when the station here reaches it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void NoRefusalBlinkPastTheCap(InventoryGui __instance, Player player)
        {
            if (Plugin.ExtraUpgradeLevels == null || Plugin.ExtraUpgradeLevels.Value <= 0) return;
            if (__instance == null || player == null || SelectedField == null) return;
            if (__instance.m_minStationLevelIcon == null || __instance.m_minStationLevelText == null) return;
            // An inactive icon means the panel shows no station requirement, so there is nothing
            // to rewrite.
            if (!__instance.m_minStationLevelIcon.gameObject.activeSelf) return;
            object selected = SelectedField.GetValue(__instance);
            if (selected == null) return;
            if (!_pairLooked)
            {
                _pairLooked = true;
                _recipeField = AccessTools.Property(selected.GetType(), "Recipe");
                _itemField = AccessTools.Property(selected.GetType(), "ItemData");
            }
            if (_recipeField == null || _itemField == null) return;
            Recipe recipe = _recipeField.GetValue(selected) as Recipe;
            ItemDrop.ItemData item = _itemField.GetValue(selected) as ItemDrop.ItemData;
            if (recipe == null || item == null) return;
            // The upgrade shown is the next quality. Required uses the same rule as Capped:
            // minimum station level plus one per quality above 1.
            int asked = item.m_quality + 1;
            int required = Mathf.Max(1, recipe.m_minStationLevel) + (asked - 1);
            int allowed = Capped(recipe, asked, required);
            // Without a lower cap, the game's text and colour are left alone.
            if (allowed >= required) return;
            __instance.m_minStationLevelText.text = allowed.ToString(CultureInfo.InvariantCulture);
            CraftingStation station = player.GetCurrentCraftingStation();
            // The colour is only set back once the station here reaches the capped level.
            // Otherwise it stays as the game set it.
            if (station != null && station.GetLevel(true) >= allowed) ((Graphic)__instance.m_minStationLevelText).color = BaseColour(__instance);
        }

        private static readonly AccessTools.FieldRef<InventoryGui, UnityEngine.Color> BaseColourRef = SafeAccess.FieldRef<InventoryGui, UnityEngine.Color>("m_minStationLevelBasecolor");

        private static Color BaseColour(InventoryGui gui)
        {
            // White is used when the base colour field was not found.
            return BaseColourRef == null ? Color.white : BaseColourRef(gui);
        }

        /// <summary>
        /// The level of the station the recipe would be made at here, or 0
        /// when there is none.
        /// </summary>
        private static int StationLevelHere(Recipe recipe)
        {
            CraftingStation held = StationFor(recipe);
            return held == null ? 0 : held.GetLevel(true);
        }

        /// <summary>
        /// The station the recipe would be made at here: the player's current
        /// station when it is the one asked for, or else one in build range.
        /// </summary>
        private static CraftingStation StationFor(Recipe recipe)
        {
            Player player = Player.m_localPlayer;
            if (player == null || recipe == null || recipe.m_craftingStation == null) return null;
            string required = recipe.m_craftingStation.m_name;
            if (string.IsNullOrEmpty(required)) return null;
            CraftingStation held = player.GetCurrentCraftingStation();
            if (held != null && held.m_name == required) return held;
            return CraftingStation.HaveBuildStationInRange(required, player.transform.position);
        }

        /// <summary>One word to the console at most every thirty seconds.</summary>
        private static void Told(Recipe recipe, int quality, int asked, int allowed)
        {
            if (Time.time < _nextWord) return;
            // At most one message every thirty seconds, however often the level is asked for.
            _nextWord = Time.time + 30f;
            CraftingStation where = StationFor(recipe);
            string heldLine = where != null
                ? where.m_name + " at level " + where.GetLevel(true)
                : "no " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "station") + " nearby";
            Plugin.Log.LogInfo("Extra upgrade level " + quality + " on " + ((UnityEngine.Object)recipe).name +
                " would ask for station level " + asked +
                ", which no station reaches, so it is held at " + allowed + ". You are standing at " + heldLine + ".");
        }

        /// <summary>
        /// The quality the spawn console command asked for, its fourth word,
        /// kept while the command runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static void ReadTheSpawnLevel(string text)
        {
            // Every command resets it, so only a spawn with a quality word
            // leaves a number behind.
            _askedOfTheConsole = 0;
            if (string.IsNullOrEmpty(text)) return;
            string[] words = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Example: "spawn SwordIron 1 6" leaves 6. The value is clamped to 0 to 54.
            if (words.Length >= 4 && string.Equals(words[0], "spawn", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int asked))
                _askedOfTheConsole = Mathf.Clamp(asked, 0, 54);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static void ForgetTheSpawnLevel()
        {
            // A postfix does not run when the command throws. The next command's prefix clears the
            // value in that case.
            _askedOfTheConsole = 0;
        }

        /// <summary>
        /// An item spawned by the console at a quality the game held lower is
        /// raised to what was asked for, up to the item's own maximum.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemDrop), "SetQuality")]
        private static void SpawnCommandReachesTheExtraLevels(ItemDrop __instance, ref int quality)
        {
            // Only a request above the quality the game chose is acted on, so a quality is never
            // lowered.
            if (_askedOfTheConsole <= quality || __instance == null || __instance.m_itemData == null
                || __instance.m_itemData.m_shared == null) return;
            // A max quality below 1 counts as 1.
            int max = Mathf.Max(1, __instance.m_itemData.m_shared.m_maxQuality);
            // Example: a request for 8 on an item whose max is 6 spawns it at 6.
            int spawned = Mathf.Clamp(_askedOfTheConsole, 1, max);
            if (spawned == quality) return;
            Plugin.Log.LogInfo("The spawn command was asked for quality " + _askedOfTheConsole +
                " and the game held it at " + quality + ", which is the game's own cap and knows nothing about " +
                "extra upgrade levels. " + __instance.name + " goes up to " + max + ", so it is spawned at " +
                spawned + " instead.");
            quality = spawned;
        }
    }
}
