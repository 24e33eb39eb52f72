/*
 * Keeps a set of pinned recipe item names for each character and floats those recipes to the top
 * of the crafting list. A low-priority postfix on the game's recipe list update reads the pins,
 * tags each list row with a Pin component that holds its item prefab name, puts pinned rows first
 * and moves their rows to match. Right-clicking a tagged row calls Toggle, which rewrites the pin
 * string in the player's custom data and asks the crafting panel to refresh. Pins is a static
 * cache that Read rebuilds only when the player or the stored string changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Pin and sort the recipes you use.
    /// </summary>
    [HarmonyPatch]
    internal static class PinnedRecipes
    {
        internal const string SettingKey = "1 - Quality of Life/Pinned recipes";
        private const string DataKey = "CysaRa.PinnedRecipes";
        private static readonly Color Gold = new Color(1.0f, 0.82f, 0.36f);
        private static readonly Color DimGold = new Color(0.72f, 0.60f, 0.35f);
        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        /// <summary>
        /// Cache of the pinned prefab names for _readFor; ordinal comparison means a name matches
        /// only with the same case.
        /// </summary>
        private static readonly HashSet<string> Pins = new HashSet<string>(StringComparer.Ordinal);
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// The feature works only with its setting on, its key not set aside and the plain crafting
        /// window off.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && !StepAside.IsAside(SettingKey) && !Plugin.PlainCraftingWindowOn;
        /// <summary>
        /// Property handles on the game's recipe entry type, found by reflection and reused while
        /// that entry type stays the same.
        /// </summary>
        private static PropertyInfo _recipe, _canCraft, _element;
        /// <summary>
        /// Player and raw string that Pins was last built from; Toggle clears _readFor so the next
        /// Read parses again.
        /// </summary>
        private static Player _readFor;
        private static string _readRaw;
        /// <summary>
        /// Set after the first failure, so the warning is logged once per session.
        /// </summary>
        private static bool _told;

        /// <summary>
        /// Very low priority makes this postfix run after higher-priority postfixes and sort the
        /// list they leave.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.VeryLow)]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void PinnedFirst(InventoryGui __instance)
        {
            if (!On || __instance == null || Available == null || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                // The list is read as a non-generic IList because its entry type is not named
                // here; an empty list has nothing to sort.
                if (!(Available.GetValue(__instance) is IList list) || list.Count == 0)
                {
                    return;
                }
                Read(Player.m_localPlayer);
                Type entryType = list[0].GetType();
                // The handles are looked up again whenever the entry type differs from the one
                // they were taken from.
                if (_recipe == null || _recipe.DeclaringType != entryType)
                {
                    _recipe = AccessTools.Property(entryType, nameof(Recipe)) == null ? null : AccessTools.Property(entryType, nameof(Recipe));
                    _canCraft = AccessTools.Property(entryType, "CanCraft");
                    _element = AccessTools.Property(entryType, "InterfaceElement");
                }
                if (_recipe == null || _element == null)
                {
                    return;
                }
                List<object> pinned = new List<object>();
                List<object> rest = new List<object>();
                foreach (object entry in list)
                {
                    string prefab = PrefabOf(_recipe.GetValue(entry) as Recipe);
                    GameObject element = _element.GetValue(entry) as GameObject;
                    if (element != null && prefab != null)
                    {
                        // A row that already carries a Pin keeps it and only has its prefab name
                        // updated.
                        Pin mark = element.GetComponent<Pin>() ?? element.AddComponent<Pin>();
                        mark.Prefab = prefab;
                    }
                    if (prefab != null && Pins.Contains(prefab))
                    {
                        pinned.Add(entry);
                        // A missing or non-bool CanCraft counts as false, so the name is painted
                        // in the dimmer gold.
                        Paint(element, _canCraft != null ? _canCraft.GetValue(entry) as bool? ?? false : false);
                    }
                    else
                    {
                        rest.Add(entry);
                    }
                }
                // With nothing pinned, the game's order is left untouched.
                if (pinned.Count == 0)
                {
                    return;
                }
                // Pinned entries keep their order, then the rest follow: for A, B, C with only C
                // pinned, the list becomes C, A, B.
                pinned.AddRange(rest);
                for (int index = 0; index < pinned.Count; index++)
                {
                    list[index] = pinned[index];
                    GameObject element = _element.GetValue(pinned[index]) as GameObject;
                    if (element != null && element.transform is RectTransform box)
                    {
                        // Each row is placed index spacings below the top: with a spacing of 32,
                        // index 2 goes to y = -64.
                        box.anchoredPosition = new Vector2(0f, index * -__instance.m_recipeListSpace);
                    }
                }
            }
            catch (Exception error)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Pinned recipes could not sort the recipe list: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Kept in the player's data, so a pin follows the character rather than the machine.
        /// </summary>
        internal static bool IsPinned(string prefab)
        {
            // An empty name or no local player is never pinned.
            if (string.IsNullOrEmpty(prefab) || Player.m_localPlayer == null)
            {
                return false;
            }
            Read(Player.m_localPlayer);
            return Pins.Contains(prefab);
        }

        private static void Paint(GameObject element, bool canCraft)
        {
            if (element == null)
            {
                return;
            }
            Transform label = element.transform.Find("name");
            TMP_Text text = label != null ? label.GetComponent<TMP_Text>() : null;
            if (text != null)
            {
                text.color = canCraft ? Gold : DimGold;
            }
        }

        private static string PrefabOf(Recipe recipe)
        {
            return recipe != null && recipe.m_item != null ? recipe.m_item.gameObject.name : null;
        }

        private static void Read(Player player)
        {
            // A missing key reads as an empty string, which gives no pins.
            string raw = player.m_customData != null && player.m_customData.TryGetValue(DataKey, out string found) ? found : "";
            // When both the player and the stored string match the last read, the cached set is
            // used as it is.
            if (player == _readFor && string.Equals(raw, _readRaw, StringComparison.Ordinal))
            {
                return;
            }
            _readFor = player;
            _readRaw = raw;
            Pins.Clear();
            // The pins are stored as one '|'-joined string; empty pieces are dropped, and
            // duplicates collapse in the set.
            foreach (string piece in raw.Split('|'))
            {
                if (piece.Length > 0)
                {
                    Pins.Add(piece);
                }
            }
        }

        private static void Toggle(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }
            Read(player);
            // Remove returns true when the name was pinned, so nowPinned is true only when it was
            // absent and is added now.
            bool nowPinned = !Pins.Remove(prefab);
            if (nowPinned)
            {
                Pins.Add(prefab);
            }
            // When the last pin is removed, the key is deleted instead of storing an empty string.
            if (Pins.Count == 0)
            {
                player.m_customData.Remove(DataKey);
            }
            else
            {
                player.m_customData[DataKey] = string.Join("|", Pins);
            }
            _readFor = null;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            // The message shows the localized item name when it can be found, else the raw prefab
            // name.
            string name = drop != null && Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            ((Character)player).Message(MessageHud.MessageType.TopLeft, Loc.T(nowPinned ? "recipepin_on" : "recipepin_off", name), 0, (Sprite)null, false);
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible() && UpdateCraftingPanel != null)
            {
                // Refreshes the open panel at once, so the new order and colours show straight
                // away.
                UpdateCraftingPanel.Invoke(gui, new object[] { false });
            }
        }

        internal sealed class Pin : MonoBehaviour, IPointerClickHandler
        {
            public string Prefab;

            public void OnPointerClick(PointerEventData eventData)
            {
                // Only a right click on a row with a prefab name, while the feature is on, toggles
                // its pin.
                if (eventData != null && eventData.button == PointerEventData.InputButton.Right && !string.IsNullOrEmpty(Prefab) && On)
                {
                    Toggle(Prefab);
                }
            }
        }
    }
}
