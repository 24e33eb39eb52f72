using System;
using System.Collections.Generic;
using UnityEngine;
using ItemSharedData = ItemDrop.ItemData.SharedData;

namespace CysaRa
{
    /// <summary>
    /// The stack, weight, upgrade, food and tool settings, applied to every item definition
    /// already loaded whenever one of them changes.
    ///
    /// <para>Item definitions are shared by every item built from the same prefab, so one setting
    /// governs every item in play.</para>
    /// </summary>
    internal static class ItemTuning
    {
        // The most upgrade levels that can be added; the game's own top quality is 4.
        internal const int MaxExtraUpgrades = 50;
        internal const int GameTopQuality = 4;

        internal static Synced<string> StackByKind;
        internal static Synced<string> WeightByKind;

        // The last values applied, including which classes they were applied to, so a change to any
        // of them redoes the work.
        private static string _appliedStackKinds;
        private static string _appliedWeightKinds;

        // What the game was as found, so every setting below is worked out from the game's own
        // numbers.
        private struct Baseline
        {
            public int MaxStackSize;
            public float Weight;
            public float FoodBurnTime;
            public int MaxQuality;
            public bool UseDurability;
            public float AttackStamina;
        }
        /// <summary>
        /// Captured the first time a definition is tuned and never replaced, so every pass scales
        /// from the game's numbers and passes never compound. A stack of 50 set to ×2 and then ×3
        /// ends at 150, not 300.
        /// </summary>
        private static readonly Dictionary<ItemSharedData, Baseline> Baselines =
            new Dictionary<ItemSharedData, Baseline>();

        // The items themselves, taken once per ObjectDB and not per pass.
        private static readonly List<ItemSharedData> Known = new List<ItemSharedData>();
        /// <summary>
        /// A new ObjectDB or a different item count triggers a rescan. Baselines survive it because
        /// they are keyed by the definition itself.
        /// </summary>
        private static ObjectDB _scanned;
        private static int _scannedCount = -1;
        private static float _appliedStack = float.NaN;
        private static float _appliedWeight = float.NaN;
        private static float _appliedFood = float.NaN;
        private static int _appliedUpgrades = -1;
        private static int _appliedToolWear = -1;
        private static int _appliedToolStamina = -1;
        private static int _pass;
        /// <summary>
        /// Holds the count last logged, so the log line appears once per distinct list size and not
        /// on every settings change.
        /// </summary>
        private static int _announced = -1;

        // The prefab name each definition was read from.
        private static readonly Dictionary<ItemSharedData, string> PrefabNames =
            new Dictionary<ItemSharedData, string>();

        private static Dictionary<string, float> _stackKinds = new Dictionary<string, float>();
        private static Dictionary<string, float> _weightKinds = new Dictionary<string, float>();

        internal static void ApplyToLoadedItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
                return;

            // Rescan only when the ObjectDB or its item count changes.
            if (_scanned != db || _scannedCount != db.m_items.Count)
                Rescan(db);

            float wantStack = Plugin.StackSizeMultiplier.Value;
            float wantWeight = Plugin.ItemWeightMultiplier.Value;
            float wantFood = Plugin.FoodDurationMultiplier != null ? Plugin.FoodDurationMultiplier.Value : 1f;
            int wantUpgrades = ExtraUpgrades;
            int wantToolWear = FreeToolWear ? 1 : 0;
            int wantToolStamina = FreeToolStamina ? 1 : 0;
            // A missing synced value and a null one both count as no per-kind overrides.
            string wantStackKinds = StackByKind == null ? "" : StackByKind.Value ?? "";
            string wantWeightKinds = WeightByKind == null ? "" : WeightByKind.Value ?? "";

            // NaN until the first pass, and NaN never equals, so the first pass always runs.
            if (wantStackKinds == _appliedStackKinds && wantWeightKinds == _appliedWeightKinds
                && wantStack == _appliedStack && wantWeight == _appliedWeight && wantFood == _appliedFood
                && wantUpgrades == _appliedUpgrades
                && wantToolWear == _appliedToolWear && wantToolStamina == _appliedToolStamina)
                return;

            _appliedStackKinds = wantStackKinds;
            _appliedWeightKinds = wantWeightKinds;
            // The per-kind lists are parsed only here, when some setting has changed, not once per
            // item.
            _stackKinds = Content.BossGates.Numbers(wantStackKinds);
            _weightKinds = Content.BossGates.Numbers(wantWeightKinds);
            _appliedStack = wantStack;
            _appliedWeight = wantWeight;
            _appliedFood = wantFood;
            _appliedUpgrades = wantUpgrades;
            _appliedToolWear = wantToolWear;
            _appliedToolStamina = wantToolStamina;

            foreach (ItemSharedData shared in Known)
                Apply(shared);

            if (_announced != Known.Count)
            {
                _announced = Known.Count;
                Plugin.Log.LogInfo("Applied item tuning to " + Known.Count
                    + " item definitions (the game rebuilt its item list, pass " + _pass + ").");
            }
        }

        private static void Rescan(ObjectDB db)
        {
            _scanned = db;
            _scannedCount = db.m_items.Count;
            _pass++;
            // Resetting every applied value forces the next comparison to fail, so the fresh list
            // is tuned in full.
            _appliedStack = _appliedWeight = _appliedFood = float.NaN;
            _appliedWeightKinds = _appliedStackKinds = null;
            PrefabNames.Clear();
            _appliedUpgrades = _appliedToolWear = _appliedToolStamina = -1;
            Known.Clear();
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                    continue;

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;

                Known.Add(drop.m_itemData.m_shared);
                PrefabNames[drop.m_itemData.m_shared] = prefab.name;
            }
        }

        private static int ExtraUpgrades
        {
            get
            {
                // Clamped to 0..50; a missing setting means no extra levels.
                return Plugin.ExtraUpgradeLevels == null
                    ? 0 : Mathf.Clamp(Plugin.ExtraUpgradeLevels.Value, 0, MaxExtraUpgrades);
            }
        }

        // m_useDurability sits on the shared data; the game's own value is kept to switch back to.
        private static bool FreeToolWear { get { return Plugin.ToolsNeverWearOut != null && Plugin.ToolsNeverWearOut.Value; } }

        // The stamina a tool's swing costs.
        private static bool FreeToolStamina { get { return Plugin.ToolsCostNoStamina != null && Plugin.ToolsCostNoStamina.Value; } }

        // Tools that carry a table of build pieces: hammer, hoe and cultivator alike.
        internal static bool IsBuildingTool(ItemSharedData shared)
        {
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                && shared.m_buildPieces != null;
        }

        // The item's quality before any extra levels; its current value until it is first tuned.
        internal static int GameMaxQuality(ItemSharedData shared)
        {
            if (shared == null)
                return 1;

            Baseline saved;
            return Baselines.TryGetValue(shared, out saved) ? saved.MaxQuality : shared.m_maxQuality;
        }

        // Every name an item could be filed under, most specific first.
        internal static IEnumerable<string> KindsOf(ItemSharedData shared, string prefab)
        {
            if (!string.IsNullOrEmpty(prefab))
            {
                yield return prefab;

                // Mead bases count as meads.
                if (IsMeadBase(prefab))
                    yield return "meads";

                // Ordinal matching is case-sensitive, so "ore" in lower case inside a name does
                // not match.
                if (prefab.IndexOf("Ore", StringComparison.Ordinal) >= 0
                    || prefab.IndexOf("Scrap", StringComparison.Ordinal) >= 0)
                    yield return "ore";
            }

            // The item type decides the broad class; the prefab name and kinds above come first,
            // so they win in ByKind.
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:        yield return "materials"; break;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // A consumable with no health, stamina or eitr counts as a mead.
                    yield return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f
                        ? "food" : "meads";
                    break;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: yield return "ammo"; break;
                case ItemDrop.ItemData.ItemType.Trophy:          yield return "trophies"; break;
                case ItemDrop.ItemData.ItemType.Fish:            yield return "fish"; break;
            }

            // Anything with a trade value.
            if (shared.m_value > 0)
                yield return "valuables";

            // "everything" comes last, so it applies only when nothing more specific is listed.
            yield return "everything";
        }

        // Mead bases, whose prefab names begin with "MeadBase".
        internal static bool IsMeadBase(string prefab)
        {
            return prefab != null && prefab.StartsWith("MeadBase", StringComparison.Ordinal);
        }

        // The multiplier for the first of an item's kinds that is listed; 1 when none is.
        private static float ByKind(Dictionary<string, float> kinds, ItemSharedData shared)
        {
            // No overrides leaves the global multiplier alone.
            if (kinds == null || kinds.Count == 0)
                return 1f;

            string prefab;
            // A definition without a recorded prefab still gets its type-based kinds.
            PrefabNames.TryGetValue(shared, out prefab);
            foreach (string kind in KindsOf(shared, prefab))
            {
                float value;
                if (kinds.TryGetValue(kind, out value))
                    return value;
            }

            return 1f;
        }

        private static void Apply(ItemSharedData s)
        {
            Baseline b;
            if (!Baselines.TryGetValue(s, out b))
            {
                b = new Baseline
                {
                    MaxStackSize = s.m_maxStackSize,
                    Weight = s.m_weight,
                    FoodBurnTime = s.m_foodBurnTime,
                    MaxQuality = s.m_maxQuality,
                    UseDurability = s.m_useDurability,
                    AttackStamina = s.m_attack != null ? s.m_attack.m_attackStamina : 0f
                };
                Baselines[s] = b;
            }

            // Only what already stacks is scaled, and mead bases.
            {
                string prefab;
                PrefabNames.TryGetValue(s, out prefab);
                // Items that do not stack keep a size of 1. Mead bases are the exception and are
                // scaled even from a size of 1.
                if (b.MaxStackSize > 1 || IsMeadBase(prefab))
                {
                    // The global and per-kind multipliers multiply: 50 × 2 × 1.5 gives 150.
                    float size = b.MaxStackSize * Plugin.StackSizeMultiplier.Value * ByKind(_stackKinds, s);
                    // Rounded to the nearest whole number and never below 1, so a tiny multiplier
                    // still leaves a stack of one.
                    s.m_maxStackSize = Mathf.Max(1, Mathf.RoundToInt(size));
                }
            }

            // Weight is never pushed below zero.
            s.m_weight = Mathf.Max(0f, b.Weight * Plugin.ItemWeightMultiplier.Value * ByKind(_weightKinds, s));

            // How long eaten food lasts, never cut below a tenth.
            if (b.FoodBurnTime > 0f && Plugin.FoodDurationMultiplier != null)
                s.m_foodBurnTime = b.FoodBurnTime * Mathf.Max(0.1f, Plugin.FoodDurationMultiplier.Value);

            // Extra upgrade levels on anything that can be upgraded.
            if (b.MaxQuality > 1)
                s.m_maxQuality = b.MaxQuality + ExtraUpgrades;

            // Building tools may be spared wear and the stamina of a swing.
            if (IsBuildingTool(s))
            {
                // Only ever switches wear off; a tool the game never wore out stays without wear
                // when the setting is off.
                s.m_useDurability = b.UseDurability && !FreeToolWear;

                if (s.m_attack != null)
                    s.m_attack.m_attackStamina = FreeToolStamina ? 0f : b.AttackStamina;
            }
        }
    }
}
