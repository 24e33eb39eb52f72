/*
 * Adds a small grey stats line to the hover text of dropped items, pickables, chests, crafting
 * stations and creatures, and, through Hud.UpdateCrosshair, to built pieces. Each postfix first
 * checks the master "Hover Stats" switch and its own option. Then it splices its line in after the
 * first line of the game's text. Item and creature lines are kept per object in HoverMemo, keyed
 * on a signature of the values shown. The last chest total is kept in the shared static _stats
 * fields. Piece lines go through one shared HoverCache and are handed to Content.HoverName, which
 * shows them below the hover name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Turns on with "Hover Stats", then each kind of hover text has its own choice.
    [HarmonyPatch]
    internal static class HoverStatsPatches
    {
        /// <summary>
        /// SafeAccess resolves these by name. PieceLine checks both for null, so if either is
        /// missing the support part is left out and only health is shown.
        /// </summary>
        private static readonly Func<WearNTear, float> SupportOf = SafeAccess.Call<Func<WearNTear, float>>(
            typeof(WearNTear), "GetSupport");
        private static readonly Func<WearNTear, float> MaxSupportOf = SafeAccess.Call<Func<WearNTear, float>>(
            typeof(WearNTear), "GetMaxSupport");
        /// <summary>
        /// If ChestView is null, ContainerStats finds no network view and never reuses a cached
        /// total. If PickedOf is null, PickableStats adds nothing at all.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView =
            SafeAccess.FieldRef<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedOf =
            SafeAccess.FieldRef<Pickable, bool>("m_picked");
        // Reused for every chest total, so the hot path does not allocate.
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Content.HoverCache PieceCache = new Content.HoverCache();
        // The last chest total, kept until the chest's data, the item count
        // setting or the language changes.
        private static Container _statsFor;
        /// <summary>
        /// The ZDO data revision at the moment _statsText was built. Any change to the chest's
        /// synced data changes it, which makes the cached text stale.
        /// </summary>
        private static uint _statsRevision;
        private static int _statsTop;
        private static string _statsLanguage;
        private static string _statsText;
        /// <summary>
        /// One memo for items and one for creatures, so the two kinds of signature never meet for
        /// the same instance.
        /// </summary>
        private static readonly Content.HoverMemo ItemMemo = new Content.HoverMemo();
        private static readonly Content.HoverMemo CreatureMemo = new Content.HoverMemo();

        private static bool On
        {
            // Stays false while the config entry is still unbound, so every patch here does
            // nothing until then.
            get { return Plugin.HoverStats != null && Plugin.HoverStats.Value; }
        }

        private static bool Kind(PlayerOption<bool> option)
        {
            // A null option means that kind follows the master switch alone.
            return On && (option == null || option.Value);
        }

        // The game keeps these names as keys, so Localize puts them into the
        // chosen language.
        private static string Localize(string text)
        {
            try { return Localization.instance == null ? text : Localization.instance.Localize(text); }
            catch (Exception) { return text; }
        }

        private static string Number(float value)
        {
            // A value within 0.05 of a whole number prints without decimals, and anything else
            // prints with one decimal. The invariant culture always uses a dot. For example, 12.04
            // gives "12" and 2.9 gives "2.9", because it is 0.1 away from 3.
            if (Mathf.Abs(value - Mathf.Round(value)) < 0.05f) return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string Line(string text)
        {
            // The leading newline is what Insert relies on to start a new line.
            return "\n<color=#C8C0B0><size=14>" + text + "</size></color>";
        }

        // Put it on the description line, or on a new one when there is none.
        private static void Insert(ref string result, string line)
        {
            // Insert puts the line before the first newline. For example, "Sword\n[E] Pick up"
            // becomes "Sword\n<stats>\n[E] Pick up". Text with no newline simply gets the line
            // appended.
            int at = result.IndexOf('\n');
            result = at < 0 ? result + line : result.Substring(0, at) + line + result.Substring(at);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
        private static void ItemStats(ItemDrop __instance, ref string __result)
        {
            if (!Kind(Plugin.HoverStatsItems) || __instance == null || string.IsNullOrEmpty(__result)) return;
            var data = __instance.m_itemData;
            if (data == null || data.m_shared == null) return;
            float max = data.m_shared.m_useDurability ? data.GetMaxDurability() : 0f;
            // Whole percent of durability left, or -1 for an item with no durability. For example,
            // 45 of 60 gives 75.
            long durability = max > 0f ? Mathf.RoundToInt(Mathf.Clamp01(data.m_durability / max) * 100f) : -1;
            // Packs stack, quality and durability into one number. Stack takes the lowest five
            // digits, quality the next three, and durability+1 sits above them. For example, stack
            // 3, quality 2 and 75% gives 3 + 200000 + 7600000000 = 7600200003.
            long signature = data.m_stack + data.m_quality * 100000L + (durability + 1) * 100000000L;

            string remembered;
            // When the memo holds a text for this same instance, signature and game text, that
            // text is returned and nothing is rebuilt.
            if (ItemMemo.Try(__instance, signature, 0L, __result, out remembered))
            {
                __result = remembered;
                return;
            }

            // The game's unmodified text is stored next to the result, so a later call can be
            // matched against it.
            string original = __result;
            var parts = new List<string>();
            // The stack is shown only for more than one item, and quality only for items that can
            // be upgraded.
            if (data.m_stack > 1) parts.Add(Loc.T("hover_stack", data.m_stack, data.m_shared.m_maxStackSize));
            parts.Add(Loc.T("hover_weight", Number(data.GetWeight())));
            if (data.m_shared.m_maxQuality > 1) parts.Add(Loc.T("hover_quality", data.m_quality, data.m_shared.m_maxQuality));
            if (data.m_shared.m_useDurability && max > 0f)
                parts.Add(Loc.T("hover_durability", Mathf.RoundToInt(Mathf.Clamp01(data.m_durability / max) * 100f)));
            Insert(ref __result, Line(string.Join(", ", parts.ToArray())));
            ItemMemo.Keep(__instance, signature, 0L, original, __result, 0.5f);
        }

        // "Take <what> x3", while a patch is ripe.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        private static void PickableStats(Pickable __instance, ref string __result)
        {
            // An already picked patch, or one with no item prefab, gets no line.
            if (!Kind(Plugin.HoverStatsPickables) || __instance == null || PickedOf == null
                || string.IsNullOrEmpty(__result) || PickedOf(__instance) || __instance.m_itemPrefab == null) return;
            var drop = __instance.m_itemPrefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            // An amount of 0 or less still reads as 1.
            string take = Loc.T("hover_gives", Math.Max(1, __instance.m_amount), Localize(drop.m_itemData.m_shared.m_name));
            // A patch that grows faster says when it will be back sooner.
            // A patch that never regrows says nothing.
            if (__instance.m_respawnTimeMinutes > 0f)
            {
                // Seconds until regrowth: minutes × the growth multiplier × 60. For example, 240
                // minutes at a multiplier of 0.5 gives 7200 seconds.
                float wait = __instance.m_respawnTimeMinutes * Patches.GrowthPatches.RegrowMultiplier(__instance) * 60f;
                take += ", " + Loc.T("hover_regrows", Patches.FermenterTimerPatches.Spell(wait));
            }
            Insert(ref __result, Line(take));
        }

        // Used slots, then the most plentiful items when that is wanted.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPriority(Priority.Low)]
        private static void ContainerStats(Container __instance, ref string __result)
        {
            if (!Kind(Plugin.HoverStatsContainers) || __instance == null || string.IsNullOrEmpty(__result)) return;
            // A chest that checks ward access shows no totals when PrivateArea.CheckAccess refuses
            // at its position.
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            int slots = inventory.GetWidth() * inventory.GetHeight();
            if (slots <= 0) return;
            // Clamped to 0..5. With no setting the value is 0, and only the slot count is shown.
            int top = Plugin.HoverStatsTopItems == null ? 0 : Mathf.Clamp(Plugin.HoverStatsTopItems.Value, 0, 5);
            var nview = ChestView == null ? null : ChestView(__instance);
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            string language = Localization.instance == null ? null : Localization.instance.GetSelectedLanguage();
            // A cached total is reused only when the chest has a valid ZDO and the same object,
            // data revision, top count and language all match. A chest without a ZDO is always
            // rebuilt.
            if (zdo != null && _statsText != null && _statsFor == __instance && _statsRevision == zdo.DataRevision
                && _statsTop == top && _statsLanguage == language)
            {
                Insert(ref __result, Line(_statsText));
                return;
            }
            // Used slots are total minus empty, never below zero. For example, an 8×4 chest with 5
            // empty slots reads 27 of 32.
            string total = Loc.T("hover_slots", Mathf.Max(0, slots - inventory.GetEmptySlots()), slots);
            if (top > 0 && inventory.NrOfItems() > 0)
            {
                // Stacks are summed by the shared name key, so split stacks of one item count
                // together. The dictionary is cleared before and after, so nothing is held between
                // calls.
                Counts.Clear();
                foreach (var item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    int have;
                    Counts.TryGetValue(item.m_shared.m_name, out have);
                    Counts[item.m_shared.m_name] = have + item.m_stack;
                }
                // Largest totals first. For example, Wood 50, Stone 30 and Resin 10 with top 2
                // gives "Wood x50, Stone x30", with names localized only for display.
                var shown = Counts.OrderByDescending(pair => pair.Value).Take(top)
                    .Select(pair => Localize(pair.Key) + " x" + pair.Value);
                total = total + "\n" + string.Join(", ", shown.ToArray());
                Counts.Clear();
            }
            // With no ZDO, _statsFor becomes null, so the cache check above cannot match on the
            // next call.
            _statsFor = zdo != null ? __instance : null;
            _statsRevision = zdo != null ? zdo.DataRevision : 0;
            _statsTop = top;
            _statsLanguage = language;
            _statsText = total;
            Insert(ref __result, Line(total));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        private static void StationStats(CraftingStation __instance, ref string __result)
        {
            if (!Kind(Plugin.HoverStatsStations) || __instance == null || string.IsNullOrEmpty(__result)) return;
            // The level and extension count appear only when the local player is within use
            // distance.
            if (Player.m_localPlayer == null || !__instance.InUseDistance(Player.m_localPlayer)) return;
            Insert(ref __result, Line(Loc.T("hover_station", __instance.GetLevel(), __instance.GetExtentionCount())));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static void CreatureStats(Character __instance, ref string __result)
        {
            // Players are skipped. Unlike the other patches, an empty hover text is allowed here,
            // because a line with the hover name is built for it below.
            if (!Kind(Plugin.HoverStatsCreatures) || __instance == null || __instance is Player) return;
            if (__instance.IsDead()) return;
            float max = __instance.GetMaxHealth();
            if (max <= 0f) return;
            // Rounded up, so a creature with 0.3 health left still shows 1 rather than 0.
            int health = Mathf.CeilToInt(Mathf.Max(0f, __instance.GetHealth()));
            int highest = Mathf.CeilToInt(max);
            // Level 1 means no stars, level 3 means two.
            int stars = __instance.GetLevel() - 1;
            // Current health fills the high 32 bits and max health the low 32. Stars go to the
            // memo as a separate key.
            long signature = ((long)health << 32) | (uint)highest;
            string remembered;
            if (CreatureMemo.Try(__instance, signature, stars, __result, out remembered))
            {
                __result = remembered;
                return;
            }
            string original = __result;
            string line = Loc.T("hover_health", health, highest);
            // The stars go before the health.
            if (stars > 0) line = Loc.Plural("hover_stars", stars) + ", " + line;
            // With no game text, the localized hover name starts the text so the stats line has
            // something to follow.
            if (string.IsNullOrEmpty(__result)) __result = Localize(__instance.GetHoverName()) + Line(line);
            else Insert(ref __result, Line(line));
            CreatureMemo.Keep(__instance, signature, stars, original, __result, 0.5f);
        }

        // A built piece has no hover text of its own, so its health and
        // support go below the hover name.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
        [HarmonyPriority(Priority.Low)]
        private static void PieceStats(Hud __instance, Player player)
        {
            // Without a hover name label there is nowhere to show the line.
            if (!Kind(Plugin.HoverStatsPieces) || __instance == null || player == null || __instance.m_hoverName == null) return;
            GameObject hover = player.GetHoverObject();
            if (hover == null) return;
            // The line is rebuilt only when the cache is not fresh for this object. A null line is
            // stored as well, so hovering something that is not a piece also skips the rebuild.
            if (!PieceCache.Fresh(hover, null)) PieceCache.Keep(hover, null, PieceLine(hover), 0.15f);
            if (PieceCache.Line != null) Content.HoverName.Add(__instance, PieceCache);
        }

        private static string PieceLine(GameObject hover)
        {
            // Only a placed piece. A creature also carries a WearNTear,
            // and an item dropped on the ground is an ItemDrop instead.
            if (hover.GetComponentInParent<Character>() != null || hover.GetComponentInParent<ItemDrop>() != null) return null;
            var wearing = hover.GetComponentInParent<WearNTear>();
            if (wearing == null) return null;

            // A preview of the next piece is a WearNTear too, with no valid
            // network object. Its health is never real, so it shows nothing.
            var view = wearing.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;

            // Health percentage is clamped to 0..1 and shown as a whole percent.
            string text = Loc.T("hover_piece_health", Mathf.RoundToInt(Mathf.Clamp01(wearing.GetHealthPercentage()) * 100f));
            float cap = MaxSupportOf == null ? 0f : MaxSupportOf(wearing);
            // Support appears only for pieces that take part in support and have a positive
            // maximum. For example, 750 of 1500 reads 50%.
            if (wearing.m_supports && cap > 0f && SupportOf != null)
                text += ", " + Loc.T("hover_piece_support", Mathf.RoundToInt(Mathf.Clamp01(SupportOf(wearing) / cap) * 100f));
            // Same colour and size as Line, but without its leading newline.
            return "<color=#C8C0B0><size=14>" + text + "</size></color>";
        }
    }
}
