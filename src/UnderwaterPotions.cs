namespace CysaRa.Content
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Extensions;
    using Jotunn.Managers;
    using UnityEngine;
    using static Art;

    /// <summary>
    /// The sea lung and three meads for diving. Each mead has a base brewed at the cauldron that the
    /// fermenter turns into the mead.
    /// </summary>
    [HarmonyPatch]
    internal static class UnderwaterPotions
    {
        /// <summary>The lung that carries the air for one dive.</summary>
        internal const string Lung = "MP_UW_SeaLung";

        /// <summary>The base the cauldron makes and the fermenter turns into the deep mead.</summary>
        internal const string DeepBase = "MP_UW_MeadBaseDeep";

        /// <summary>The deep mead.</summary>
        internal const string Deep = "MP_UW_MeadDeep";

        /// <summary>The base the cauldron makes and the fermenter turns into the tide mead.</summary>
        internal const string TideBase = "MP_UW_MeadBaseTide";

        /// <summary>The tide mead.</summary>
        internal const string Tide = "MP_UW_MeadTide";

        /// <summary>The base the cauldron makes and the fermenter turns into the sjofolk mead.</summary>
        internal const string SjofolkBase = "MP_UW_MeadBaseSjofolk";

        /// <summary>The sjofolk mead.</summary>
        internal const string Sjofolk = "MP_UW_MeadSjofolk";

        /// <summary>The effect the deep mead gives.</summary>
        internal const string DeepEffect = "SE_MP_UW_Deep";

        /// <summary>The effect the tide mead gives.</summary>
        internal const string TideEffect = "SE_MP_UW_Tide";

        /// <summary>The effect the sjofolk mead gives.</summary>
        internal const string SightEffect = "SE_MP_UW_Sight";

        /// <summary>The boss the recipes wait for.</summary>
        internal const string Unlock = "defeated_gdking";

        /// <summary>How many times longer a breath lasts with the lung worn.</summary>
        internal const float LungBreath = 2f;

        /// <summary>How long the deep mead counts as active after drinking.</summary>
        internal const float DeepSeconds = 120f;

        /// <summary>How long the deep mead's effect lasts in all.</summary>
        internal const float DeepCooldown = 600f;

        /// <summary>How long the tide mead lasts.</summary>
        internal const float TideSeconds = 180f;

        /// <summary>The swim speed the tide mead adds.</summary>
        internal const float TideSwim = 0.5f;

        /// <summary>How long the sjofolk mead lasts.</summary>
        internal const float SightSeconds = 180f;

        /// <summary>How many meads a fermenter turns each base into.</summary>
        internal const int Brewed = 6;

        /// <summary>
        /// The three vanilla items the lung, the meads and their bases are cloned from; if one is
        /// absent from the game, Clone logs it and that item is left out.
        /// </summary>
        private const string LungSource = "Wishbone";
        private const string MeadBaseSource = "MeadBaseTasty";
        private const string MeadSource = "MeadTasty";

        private static readonly Color Bronze = new Color(0.8f, 0.55f, 0.3f);
        private static readonly Color DeepColour = new Color(0.15f, 0.35f, 0.65f);
        private static readonly Color TideColour = new Color(0.2f, 0.7f, 0.65f);
        private static readonly Color SjofolkColour = new Color(0.55f, 0.85f, 0.45f);

        /// <summary>
        /// Reads the worn utility item straight off Humanoid; LungWorn treats a null accessor as
        /// the lung not being worn.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilitySlot =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        /// <summary>
        /// Every recipe registered here; HideUntilTheElder strips exactly these from the player's
        /// list while the gate is shut.
        /// </summary>
        private static readonly HashSet<Recipe> Locked = new HashSet<Recipe>();

        /// <summary>What was added, by prefab name.</summary>
        internal static readonly Dictionary<string, ItemDrop> Made =
            new Dictionary<string, ItemDrop>(StringComparer.Ordinal);

        /// <summary>
        /// The effect hashes start at zero and stay zero until Register runs; the Active checks
        /// read zero as "no effect", so they answer false before registration.
        /// </summary>
        private static int _deepHash;
        private static int _tideHash;
        private static int _sightHash;
        private static bool _registered;

        /// <summary>True while both the feature and the boss are in.</summary>
        internal static bool Unlocked => Diving.On && BossGates.Beaten(Unlock);

        /// <summary>Adds the lung and the three meads.</summary>
        internal static void Register()
        {
            // Register may be called more than once, but the items, effects and conversions must
            // be added only once, so later calls return at once.
            if (_registered) return;
            _registered = true;

            MakeLung();
            MakeMead(
                DeepBase, Deep, DeepEffect, "uw_item_mead_deep", "uw_se_deep", DeepColour, DeepCooldown, 0f,
                out _deepHash,
                Requirement("Honey", 10), Requirement("MP_UW_Coral", 4), Requirement("Bloodbag", 2));
            MakeMead(
                TideBase, Tide, TideEffect, "uw_item_mead_tide", "uw_se_tide", TideColour, TideSeconds, TideSwim,
                out _tideHash,
                Requirement("Honey", 10), Requirement("MP_UW_Coral", 2), Requirement("Thistle", 4));
            MakeMead(
                SjofolkBase, Sjofolk, SightEffect, "uw_item_mead_sjofolk", "uw_se_sjofolk", SjofolkColour,
                SightSeconds, 0f, out _sightHash,
                Requirement("Honey", 10), Requirement("MP_UW_Pearl", 1), Requirement("MP_UW_SeaGlass", 2),
                Requirement("Thistle", 2));

            // Seven is the lung plus a mead and a base for each of the three meads; a lower count
            // means some were skipped or failed to add.
            Plugin.Log.LogInfo("Underwater diving: made " + Made.Count + " of 7 items for the Sea Lung and "
                               + "the three meads. Their recipes wait for Underwater diving and the Elder.");
        }

        /// <summary>A requirement for one step.</summary>
        private static RequirementConfig Requirement(string item, int amount) =>
            new RequirementConfig { Item = item, Amount = amount };

        /// <summary>Duplicates a vanilla item under a new name, if it is not already there.</summary>
        private static GameObject Clone(string name, string from)
        {
            // A null return covers both an existing prefab and a missing source, and callers skip
            // the item either way, so a second run never clones twice.
            if (PrefabManager.Instance.GetPrefab(name) != null) return null;
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning("Underwater diving found no " + from
                                   + " in this build of the game, so " + name + " is left out.");
                return null;
            }

            return PrefabManager.Instance.CreateClonedPrefab(name, from);
        }

        /// <summary>Registers one item, with the crafting recipe wired up when it gives one.</summary>
        private static void Add(GameObject prefab, ItemConfig config)
        {
            // With a null config no recipe is made; the meads come only from the fermenter, so
            // they have no crafting recipe to lock.
            CustomItem item = config != null ? new CustomItem(prefab, false, config) : new CustomItem(prefab, false);
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("Underwater diving could not add " + prefab.name + " to the game.");
                return;
            }

            // An item is recorded in Made only after AddItem succeeds, so Made.Count counts only
            // items that reached the game.
            Made[prefab.name] = prefab.GetComponent<ItemDrop>();
            if (item.Recipe?.Recipe != null) Locked.Add(item.Recipe.Recipe);
        }

        /// <summary>
        /// Tints the item's icon and gives it back, or the original icon when no tinted copy could be made.
        /// </summary>
        private static Sprite Icon(ItemDrop.ItemData.SharedData shared, Color tint, float share, string name)
        {
            // An item with no icons gives a null original; the tint helper is passed that null,
            // and the result may be null too.
            Sprite original = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            Sprite fallback = FishingItems.TintIcon(original, tint, share, name);
            // The tinted sprite replaces the whole icon array, so the item shows a single icon
            // from then on.
            if (fallback != null) shared.m_icons = new[] { fallback };
            return fallback != null ? fallback : original;
        }

        /// <summary>
        /// Gives the item its own model and icon, or, where the files are missing, tints the copy of the
        /// item it was made from.
        /// </summary>
        private static Sprite Shape(
            GameObject prefab, ItemDrop.ItemData.SharedData shared,
            string look, string iconName, Color tint, float share)
        {
            GameObject holder = null;
            // A failure to load the model is logged and treated like a missing model, so the item
            // still registers with the tinted vanilla look.
            try { holder = GearLooks.Replace(prefab, look, true); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Underwater diving could not give " + prefab.name
                                    + " its own model, so it keeps the tinted game look. " + exception.Message);
            }
            if (holder == null)
            {
                FishingItems.Paint(prefab, tint, share, true);
                return Icon(shared, tint, share, iconName);
            }

            // The new model was fitted, but its icon file may still be missing; only then does the
            // code fall back to the tinted icon.
            Sprite[] sprites = Icons(iconName);
            if (sprites != null)
            {
                shared.m_icons = sprites;
                return sprites[0];
            }

            // Keep the cloned item's icon, tinted, rather than showing a missing item.
            return Icon(shared, tint, share, iconName);
        }

        /// <summary>The lung, worn in the utility slot.</summary>
        private static void MakeLung()
        {
            GameObject prefab = Clone(Lung, LungSource);
            if (prefab == null) return;

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = Loc.Token("uw_item_sealung");
            shared.m_description = Loc.Token("uw_item_sealung_desc");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            // These fields are cleared so the Wishbone's equip effect and set bonus do not carry
            // over to the clone.
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            // The returned icon is not needed here, since Shape has already written it into
            // shared.m_icons.
            Shape(prefab, shared, "SeaLung", Lung, Bronze, 0.75f);

            Add(prefab, new ItemConfig
            {
                Name = Loc.Token("uw_item_sealung"), Description = Loc.Token("uw_item_sealung_desc"),
                CraftingStation = CraftingStations.Forge, MinStationLevel = 1,
                Requirements = new[]
                {
                    Requirement("Bronze", 4), Requirement("MP_UW_SeaGlass", 3), Requirement("Chitin", 2),
                },
            });
        }

        /// <summary>
        /// One mead: the mead a drinker has, the effect it gives, its base brewed at the cauldron, and the
        /// fermenter conversion that turns the base into the mead.
        /// </summary>
        private static void MakeMead(
            string baseName, string meadName, string effectName, string key, string seKey, Color colour,
            float ttl, float swim, out int hash, params RequirementConfig[] needs)
        {
            // The hash is set before any early return, so a mead that fails to register still has
            // a nonzero hash, but no status effect under it will ever be found.
            hash = StringExtensionMethods.GetStableHashCode(effectName);

            GameObject mead = Clone(meadName, MeadSource);
            if (mead == null) return;

            ItemDrop.ItemData.SharedData shared = mead.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = Loc.Token(key);
            shared.m_description = Loc.Token(key + "_desc");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 10;
            shared.m_value = 0;
            // The food values are zeroed so that drinking the mead gives only its effect and does
            // not fill a food slot.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodBurnTime = 0f;

            // The model name is the mead name without its MP_UW_ prefix, e.g. "MP_UW_MeadDeep"
            // gives "MeadDeep".
            Sprite icon = Shape(mead, shared, meadName.Substring("MP_UW_".Length), meadName, colour, 0.8f);

            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = effectName;
            effect.m_name = Loc.Token(seKey);
            effect.m_tooltip = Loc.Token(seKey + "_tip");
            effect.m_icon = icon;
            effect.m_ttl = ttl;
            effect.m_swimSpeedModifier = swim;
            // If the effect fails to add, the mead and its base are both skipped, since a base
            // would ferment into a mead that was never added.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            {
                Plugin.Log.LogWarning("Underwater diving could not add the effect of " + meadName
                                    + ", so that mead is left out.");
                return;
            }

            // The consume effect is the SE_Stats object built here, so drinking starts this timer
            // at m_ttl.
            shared.m_consumeStatusEffect = effect;
            Add(mead, null);

            GameObject bryggi = Clone(baseName, MeadBaseSource);
            if (bryggi == null) return;

            // The base's text keys come from the mead's, e.g. "uw_item_mead_deep" gives
            // "uw_item_meadbase_deep".
            string soilKey = key.Replace("_mead_", "_meadbase_");
            ItemDrop.ItemData.SharedData baseShared = bryggi.GetComponent<ItemDrop>().m_itemData.m_shared;
            baseShared.m_name = Loc.Token(soilKey);
            baseShared.m_description = Loc.Token(soilKey + "_desc");
            baseShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            baseShared.m_maxStackSize = 10;
            baseShared.m_value = 0;

            FishingItems.Paint(bryggi, colour, 0.8f, true);
            Icon(baseShared, colour, 0.8f, baseName);

            Add(bryggi, new ItemConfig
            {
                Name = Loc.Token(soilKey), Description = Loc.Token(soilKey + "_desc"),
                CraftingStation = CraftingStations.Cauldron, MinStationLevel = 1,
                Requirements = needs,
            });
            // Each base ferments into Brewed (6) meads. The conversion is added even if the base
            // failed to add in Add.
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
            {
                FromItem = baseName, ToItem = meadName, ProducedItems = Brewed,
            }));
        }

        /// <summary>True while the lung is where it is worn.</summary>
        internal static bool LungWorn(Player player)
        {
            // Only the prefab name is compared, so any item dropped from the Lung prefab counts,
            // whatever its quality.
            ItemDrop.ItemData item = player != null && UtilitySlot != null ? UtilitySlot(player) : null;
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Lung;
        }

        /// <summary>How many times longer a breath lasts, with the lung worn.</summary>
        internal static float BreathMultiplier(Player player) => LungWorn(player) ? LungBreath : 1f;

        /// <summary>True while the deep mead effect is still within its first active stretch.</summary>
        internal static bool DeepActive(Player player)
        {
            if (player == null || _deepHash == 0) return false;
            StatusEffect effect = player.GetSEMan().GetStatusEffect(_deepHash);
            // The deep effect lasts DeepCooldown (600 s), but it counts as active only for the
            // first DeepSeconds: remaining time above 600 − 120 = 480 s. The 480 s after that act
            // as a cooldown.
            return effect != null && effect.GetRemaningTime() > DeepCooldown - DeepSeconds;
        }

        /// <summary>True while a tide mead effect has time left.</summary>
        internal static bool TideActive(Player player) =>
            player != null && _tideHash != 0 && player.GetSEMan().HaveStatusEffect(_tideHash);

        /// <summary>True while a sjofolk mead effect has time left.</summary>
        internal static bool SightActive(Player player) =>
            player != null && _sightHash != 0 && player.GetSEMan().HaveStatusEffect(_sightHash);

        /// <summary>
        /// Keeps the underwater recipes off the player's list until the boss is beaten.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        private static void HideUntilTheElder(Player __instance, ref List<Recipe> available)
        {
            // Admins in no-cost mode and players past the gate see everything; an empty Locked set
            // means no recipe was registered.
            if (Locked.Count == 0 || available == null || __instance == null || Unlocked
                || __instance.NoCostCheat()) return;

            available.RemoveAll(recipe => recipe != null && Locked.Contains(recipe));
        }
    }
}
