/*
 * Adds a backpack item to Valheim through Jotunn and Harmony: a clone of the strength belt that
 * wears the wooden chest's mesh and goes in the utility slot. Its quality sets extra inventory
 * rows and carry weight, and with biome packs on it also sets a charm level up to 7, which unlocks
 * one bonus per biome. Register builds the prefab and recipe once, then Apply re-runs on config
 * sync and item registration to rebuild the per-level cost table read by the recipe patches.
 * Refresh sets _level and _charm for the local player, and Forget clears them on death and load.
 * The gather patches set _gathering in a hit prefix and clear it in a finalizer, so the drop-list
 * postfix acts only inside such a hit.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Each method below names its own target; the class attribute only marks the class as holding
/// patches.
/// </summary>
[HarmonyPatch]
internal static class Backpack
{
    internal const string Name = "MP_Backpack";
    private const string Source = "BeltStrength"; // the belt the backpack is cloned from
    private const string Look = "piece_chest_wood"; // the wooden chest whose mesh it wears

    /// <summary>
    /// MostLevels matches the seven entries of Biomes and StationLevels, and it sizes each Amounts
    /// array.
    /// </summary>
    internal const int MostRows = 3;
    internal const int MostLevels = 7;
    private const string OwedKey = "MP_BackpackRows"; // character data: the most rows this one was ever seen with
    /// <summary>
    /// StaminaRegen is added to the regen multiplier, JumpBoost makes a jump 1.1 times as high,
    /// StaggerTaken scales stagger by 0.75, and FeatherFall caps the fall speed at 6.
    /// </summary>
    internal const float StaminaRegen = 0.10f;
    internal const float GatherChance = 0.10f;
    internal const float JumpBoost = 0.10f;
    internal const float StaggerTaken = 0.75f;
    internal const float FeatherFall = 6f;

    internal static Synced<bool> Enabled;
    internal static Synced<bool> BiomePacks;
    internal static Synced<int> CarryPerLevel;
    internal static PlayerOption<bool> Slot;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowOnBack;
    internal static bool On => Enabled != null && Enabled.Value;

    /// <summary>
    /// Biome packs count only while the pack itself is enabled.
    /// </summary>
    internal static bool BiomesOn => On && BiomePacks != null && BiomePacks.Value;
    /// <summary>
    /// The pack slot is off whenever ForeignSlots.Loaded is true, whatever the player option says.
    /// </summary>
    internal static bool SlotOn => On && Slot != null && Slot.Value && !ForeignSlots.Loaded;

    /// <summary>
    /// With no config entry bound, the pack is shown.
    /// </summary>
    internal static bool Shown => ShowOnBack == null || ShowOnBack.Value;
    private static ItemDrop.ItemData.SharedData _shared;
    private static bool _hooked;

    // The level of the pack worn, from its quality: 0 when none is worn.
    private static int _level;

    // The charm in effect: the level when the biome packs are on, otherwise 0.
    private static int _charm;
    /// <summary>
    /// True only between a gather prefix and its finalizer, and only when the attacker has charm 2
    /// or more; ForestLuck reads it in that window.
    /// </summary>
    private static bool _gathering;

    internal static int Level => _level;
    internal static int Charm => _charm;

    /// <summary>
    /// The item is matched by its drop prefab's name, so a null item or a missing prefab never
    /// counts.
    /// </summary>
    internal static bool Is(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == Name;

    // The pack worn: in the utility slot, and for the local player also in a side slot or a pack slot.
    private static ItemDrop.ItemData Worn(Player player)
    {
        // For any player but the local one, only the utility slot is looked at.
        if (!On || player == null) return null;
        ItemDrop.ItemData worn = UtilityWorn?.Invoke(player);
        if (!Is(worn)) worn = null;
        // There is only ever one pack counted, so the best found wins.
        if (player == Player.m_localPlayer)
        {
            // The order is utility, then side slot, then pack slot; Better keeps the earlier one
            // on a tie.
            worn = Better(worn, SideUtility.Worn);
            worn = Better(worn, EquipmentSlots.PackItem());
        }
        return worn;
    }

    private static ItemDrop.ItemData Better(ItemDrop.ItemData best, ItemDrop.ItemData other)
    {
        if (!Is(other)) return best;
        // A tie keeps best, so a later slot wins only with strictly higher quality: utility
        // quality 2 and side quality 3 gives the side pack.
        return best != null && other.m_quality <= best.m_quality ? best : other;
    }

    /// <summary>
    /// The per-level value is clamped to 0..30 and multiplied by the cached _level, so 10 per level
    /// at level 3 gives 30.
    /// </summary>
    internal static int Carry => On && CarryPerLevel != null ? Mathf.Clamp(CarryPerLevel.Value, 0, 30) * _level : 0;

    internal static int WornRow(Player player)
    {
        ItemDrop.ItemData worn = Worn(player);
        // Other players, and a pack found only in the utility slot, report row 0.
        if (worn == null || player != Player.m_localPlayer) return 0;
        if (worn == EquipmentSlots.PackItem()) return EquipmentSlots.RowOf(EquipmentSlots.Kind.Backpack, 0);
        if (worn == SideUtility.Worn) return EquipmentSlots.RowOf(EquipmentSlots.Kind.Utility, 1);
        return 0;
    }

    // Only the local player's carry weight is raised.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    private static void PackCarry(Player __instance, ref float __result)
    {
        // Added after the game has worked out its own maximum; Carry is 0 when the pack is off or
        // none is worn.
        if (__instance != null && __instance == Player.m_localPlayer) __result += Carry;
    }

    // Inventory rows the worn pack adds, 1..MostRows by level.
    internal static int Rows(Player player)
    {
        if (ForeignSlots.Loaded) return 0; // another mod's pack slot: this one adds no rows
        ItemDrop.ItemData worn = Worn(player);
        // Quality is clamped to 1..3, so a quality 5 pack still adds 3 rows.
        return worn == null ? 0 : Mathf.Clamp(worn.m_quality, 1, MostRows);
    }

    internal static void Refresh(Player player)
    {
        if (player == null || player != Player.m_localPlayer) return;
        ItemDrop.ItemData worn = Worn(player);
        // Without biome packs the level stops at 3, so a quality 5 pack counts as level 3.
        _level = worn == null ? 0 : Mathf.Clamp(worn.m_quality, 1, BiomesOn ? MostLevels : 3);

        // Without the biomes the charm is never given, whatever the item says.
        int charm = BiomesOn ? _level : 0;
        // The status effects below are cleared only when the charm changes, not on every refresh.
        if (charm == _charm) return;
        _charm = charm;
        SEMan se = player.GetSEMan();
        if (se == null) return;
        // Wet or cold already on when the charm reaches 3 or 7 is removed here, since DryAndWarm
        // only refuses new ones.
        if (charm >= 3 && se.HaveStatusEffect(SEMan.s_statusEffectWet)) se.RemoveStatusEffect(SEMan.s_statusEffectWet, quiet: true);
        if (charm >= 7 && se.HaveStatusEffect(SEMan.s_statusEffectCold)) se.RemoveStatusEffect(SEMan.s_statusEffectCold, quiet: true);
    }

    internal static void Forget()
    {
        // With both at zero, Carry is 0 and Mine is false, so every bonus stops until Refresh runs
        // again.
        _level = 0;
        _charm = 0;
        _gathering = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static void ForgetOnDeath(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer) Forget();
    }

    /// <summary>
    /// A prefix, so the state is cleared before the game loads the character.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.Load), typeof(ZPackage))]
    private static void ForgetOnLoad() => Forget();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    private static void ForgetOnUnequip(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (!Is(item)) return;
        // Refresh searches the slots again, so a pack still worn in another slot keeps the level.
        if (__instance is Player p && p == Player.m_localPlayer) Refresh(p);
    }

    // Whether the character was once seen with more rows than it has now.
    internal static bool Owed(Player player, int rows)
    {
        if (player?.m_customData == null) return false;
        // The stored count is a string; a missing or unparsable value counts as owing nothing.
        // Stored 3 with rows 1 gives true.
        return player.m_customData.TryGetValue(OwedKey, out string raw) && int.TryParse(raw, out int max) && max > rows;
    }

    internal static void Settled(Player player, int rows, bool fitted)
    {
        if (player?.m_customData == null) return;
        int settled = 0;
        // An unparsable stored value leaves settled at 0.
        if (player.m_customData.TryGetValue(OwedKey, out string raw)) int.TryParse(raw, out settled);
        // Fitted sets the record to the current rows, otherwise it keeps the most seen: stored 3,
        // rows 1 stays 3, or becomes 1 when fitted.
        int next = fitted ? rows : Mathf.Max(settled, rows);
        // A record of zero or less is removed, and an unchanged one is not rewritten.
        if (next <= 0) player.m_customData.Remove(OwedKey);
        else if (next != settled) player.m_customData[OwedKey] = next.ToString();
    }

    internal static void Register()
    {
        // Guards the event subscriptions, so calling Register again does not hook Apply twice.
        if (!_hooked)
        {
            _hooked = true;
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
        }
        // If the prefab already exists, only the settings are reapplied and no second clone or
        // recipe is made.
        if (PrefabManager.Instance.GetPrefab(Name) != null) { Apply(); return; }
        GameObject belt = PrefabManager.Instance.GetPrefab(Source);
        if (belt == null) { Plugin.Log.LogWarning("The game has no " + Source + " to make the backpack from, so it is left out."); return; }

        GameObject copy = PrefabManager.Instance.CreateClonedPrefab(Name, belt);
        ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
        if (drop?.m_itemData?.m_shared == null)
        {
            Plugin.Log.LogWarning("The belt could not be reshaped into a backpack, so it is left out.");
            // The half-made clone is destroyed so no backpack without item data is left behind.
            if (copy != null) GameObject.DestroyImmediate(copy);
            return;
        }

        Dress(copy, out Sprite icon);

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Utility; // into the utility slot
        shared.m_name = Loc.Token("backpack_name");
        shared.m_description = Loc.Token("backpack_desc");
        shared.m_equipStatusEffect = null; // the belt's strength does not come with the pack
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_armor = 0f;
        shared.m_armorPerLevel = 0f;
        shared.m_movementModifier = -0.03f;
        shared.m_weight = 4f;
        // Apply raises this to MostLevels when biome packs are on.
        shared.m_maxQuality = 3;
        shared.m_useDurability = false;
        shared.m_teleportable = true;
        shared.m_equipDuration = 0.5f;
        if (icon != null) shared.m_icons = new[] { icon };
        _shared = shared;

        // Pointing the drop prefab at the clone is what makes Is recognise items made from it.
        drop.m_itemData.m_dropPrefab = copy;

        List<RequirementConfig> requirements = new()
        {
            new RequirementConfig { Item = "LeatherScraps", Amount = 10, AmountPerLevel = 6 },
            new RequirementConfig { Item = "DeerHide", Amount = 4, AmountPerLevel = 2 },
            new RequirementConfig { Item = "TrollHide", Amount = 0, AmountPerLevel = 2 }, // from the second level
        };
        // Every non-classic cost item is put on the recipe so BiomeCost can give it an amount;
        // with biome packs off it is set to 0.
        foreach ((string item, _, _) in Costs) if (!Classic(item)) requirements.Add(new RequirementConfig { Item = item, Amount = 0, AmountPerLevel = 1 });

        CustomItem custom = new(copy, fixReference: false, new ItemConfig
        {
            CraftingStation = CraftingStations.Workbench,
            MinStationLevel = 2,
            Amount = 1,
            Requirements = requirements.ToArray()
        });
        // Kept in Recipes so Apply can enable it and rebuild its costs, and BiomeStation can
        // recognise it.
        if (custom.Recipe?.Recipe != null) Recipes.Add(custom.Recipe.Recipe);
        if (!ItemManager.Instance.AddItem(custom)) Plugin.Log.LogWarning("The backpack could not be added to the game's item list.");
        Apply();
    }

    // Drops the belt's attached skin, hides its renderers and puts the chest's largest mesh on it, scaled down.
    private static void Dress(GameObject copy, out Sprite icon)
    {
        icon = null;
        foreach (Transform child in copy.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            // Only the first attach_skin child below the root is destroyed.
            if (child == copy.transform || !child.name.StartsWith("attach_skin")) continue;
            GameObject.DestroyImmediate(child.gameObject);
            break;
        }

        GameObject chest = PrefabManager.Instance.GetPrefab(Look);
        Piece piece = chest != null ? chest.GetComponent<Piece>() : null;
        icon = piece != null ? piece.m_icon : null;
        MeshFilter main = Biggest(chest);
        // Without a chest mesh the belt's renderers stay visible, though the chest icon may still
        // be used.
        if (main == null) return;

        // Every renderer of the clone is hidden first; the model added after this stays visible.
        foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(includeInactive: true)) renderer.enabled = false;
        GameObject bag = new("backpack_model");
        bag.transform.SetParent(copy.transform, false);
        bag.transform.localPosition = Vector3.zero;
        bag.transform.localRotation = Quaternion.identity;
        bag.transform.localScale = Vector3.one * 0.35f;
        bag.AddComponent<MeshFilter>().sharedMesh = main.sharedMesh;
        // The chest's mesh and materials are shared with the new model, not copied.
        bag.AddComponent<MeshRenderer>().sharedMaterials = main.gameObject.GetComponent<MeshRenderer>().sharedMaterials;
    }

    // Whether a part is the snow-covered variant, by its name, its materials or their shaders.
    internal static bool Snowy(GameObject part, Renderer shown)
    {
        // The name check ignores case, and so does the check on material and shader names below.
        if (part.name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        foreach (Material material in shown.sharedMaterials)
        {
            if (material == null) continue;
            if (material.name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) >= 0
                || material.shader != null && material.shader.name.IndexOf("Snow", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    // The mesh with the largest bounds, skipping snowy ones.
    internal static MeshFilter Biggest(GameObject from)
    {
        MeshFilter main = null;
        float best = 0f;
        // A missing object gives null; so does one with no non-snowy mesh, since sizes must beat
        // 0.
        if (from == null) return null;
        foreach (MeshFilter mesh in from.GetComponentsInChildren<MeshFilter>(includeInactive: true))
        {
            MeshRenderer renderer = mesh.GetComponent<MeshRenderer>();
            if (mesh.sharedMesh == null || renderer == null || Snowy(mesh.gameObject, renderer)) continue;
            // The squared length keeps the same order as the length; on equal sizes the first mesh
            // found is kept.
            float size = mesh.sharedMesh.bounds.size.sqrMagnitude;
            if (size > best) { best = size; main = mesh; }
        }
        return main;
    }

    /// <summary>
    /// Indexed by level minus one: level 1 is meadows and level 7 is deepnorth.
    /// </summary>
    internal static readonly string[] Biomes = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "deepnorth" };
    /// <summary>
    /// The workbench level needed per pack level: level 1 needs 2 and level 7 needs 5.
    /// </summary>
    private static readonly int[] StationLevels = { 2, 3, 3, 4, 4, 5, 5 };
    /// <summary>
    /// Each entry gives an item, the only level that asks for it, and its amount there: upgrading
    /// to level 3 costs 6 Guck and 3 Iron and nothing else.
    /// </summary>
    private static readonly (string, int, int)[] Costs =
    {
        ("LeatherScraps", 1, 10), ("DeerHide", 1, 4), ("TrollHide", 2, 4),
        ("Bronze", 2, 2), ("Guck", 3, 6),
        ("Iron", 3, 3), ("WolfPelt", 4, 4),
        ("Silver", 4, 3), ("LoxPelt", 5, 3),
        ("LinenThread", 5, 10), ("Carapace", 6, 6),
        ("JuteRed", 6, 4), ("MooseHide", 7, 4), ("MooseSinew", 7, 2),
    };
    private static readonly List<Recipe> Recipes = new();
    /// <summary>
    /// Keyed by the requirement object itself, so only requirements found on Recipes are changed.
    /// </summary>
    private static readonly Dictionary<Piece.Requirement, int[]> Amounts = new();

    /// <summary>
    /// Read through a field reference; if none is made, Worn finds nothing in the utility slot.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityWorn = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_utilityItem");

    internal static void Apply()
    {
        bool biomes = BiomesOn;
        bool on = On;
        // Rebuilt on each Apply from the recipes' current requirements.
        Amounts.Clear();
        foreach (Recipe recipe in Recipes)
        {
            if (recipe == null) continue;
            // The recipe is enabled or disabled together with the pack.
            recipe.m_enabled = on;
            if (recipe.m_resources == null) continue;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                string item = req != null && req.m_resItem != null ? req.m_resItem.name : null;
                if (item == null) continue;
                // One slot per level plus an unused 0: for Iron, amounts[3] is 3 and every other
                // entry is 0.
                int[] amounts = new int[MostLevels + 1];
                foreach ((string cost, int from, int amount) in Costs) if (cost == item) amounts[from] = amount;
                Amounts[req] = amounts;
            }
        }

        if (_shared != null) _shared.m_maxQuality = biomes ? MostLevels : 3;
        // Turning biome packs off drops the charm at once instead of waiting for a Refresh.
        if (!biomes) _charm = 0; // the old pack hands out no charm

        InventoryRows.Now();
    }

    private static bool Classic(string name) => name == "LeatherScraps" || name == "DeerHide" || name == "TrollHide";

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    private static void BiomeCost(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        // Requirements not in the table keep the game's amount.
        if (Amounts.Count == 0 || !Amounts.TryGetValue(__instance, out int[] byLevel)) return;
        // With biome packs on, each level asks only for its own items, and a level outside 1..7
        // asks for nothing.
        if (BiomesOn) { __result = qualityLevel >= 1 && qualityLevel <= MostLevels ? byLevel[qualityLevel] : 0; return; }
        // With them off, the leather, deer hide and troll hide keep the game's amounts.
        if (__instance.m_resItem != null && !Classic(__instance.m_resItem.name)) __result = 0; // the old pack asks for the old load always
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
    private static void BiomeStation(Recipe __instance, int quality, ref int __result)
    {
        // Quality is clamped first, so quality 0 reads as level 1 and needs station level 2.
        if (Recipes.Count > 0 && BiomesOn && Recipes.Contains(__instance)) __result = StationLevels[Mathf.Clamp(quality, 1, MostLevels) - 1];
    }

    // When the pack slot takes the backpack, the game's own equip is skipped.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static bool IntoPackSlot(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (Is(item) && SlotOn && __instance is Player player && EquipmentSlots.PackSlotTakes(player, item))
        {
            // Reports the equip as not done and skips the game's equip, after the pack slot has
            // taken the item.
            __result = false;
            InventoryRows.Now();
            return false;
        }
        return true;
    }

    private static bool Mine(SEMan seman)
    {
        // A charm of 0 makes every bonus patch below do nothing.
        if (_charm <= 0 || seman == null) return false;
        Player local = Player.m_localPlayer;
        // Bonuses apply only to the local player's status effect manager.
        return local != null && local.GetSEMan() == seman;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    private static void MeadowsBreath(SEMan __instance, ref float staminaMultiplier)
    {
        // Added to the multiplier: 1.0 becomes 1.1.
        if (Mine(__instance)) staminaMultiplier += StaminaRegen;
    }

    // Wet is refused from the third charm, cold from the seventh.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
    private static bool DryAndWarm(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
    {
        if (statusEffect == null || _charm < 3 || !Mine(__instance)) return true;
        int hash = statusEffect.NameHash();
        bool wet = hash == SEMan.s_statusEffectWet;
        bool cold = _charm >= 7 && hash == SEMan.s_statusEffectCold;
        if (!wet && !cold) return true;
        // A null result and a skipped original mean the wet or cold effect is never added.
        __result = null;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectJumpMods")]
    private static void MountainLegs(SEMan __instance, ref Vector3 jump)
    {
        // Only upward jumps are raised, by a factor of 1.1.
        if (_charm >= 4 && jump.y > 0f && Mine(__instance)) jump.y *= 1f + JumpBoost;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyStagger")]
    private static void PlainsFooting(SEMan __instance, ref float use)
    {
        // From charm 5, stagger taken is multiplied by 0.75.
        if (_charm >= 5 && Mine(__instance)) use *= StaggerTaken;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyWalkVelocity")]
    private static void MistFeather(SEMan __instance, ref Vector3 vel)
    {
        // Only falls faster than 6 are limited: a y speed of -10 becomes -6, and -4 is left alone.
        if (_charm >= 6 && vel.y < -FeatherFall && Mine(__instance)) vel.y = -FeatherFall;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    private static void MistLanding(SEMan __instance, ref float damage)
    {
        // From charm 6, fall damage is removed entirely.
        if (_charm >= 6 && Mine(__instance)) damage = 0f;
    }

    // Whether the attacker of this hit wears a pack with at least the second charm.
    private static void Gatherer(HitData hit)
    {
        _gathering = false;
        if (hit == null || !BiomesOn) return;
        if (hit.GetAttacker() is not Player hitter) return;
        // The local player uses the cached charm; anyone else is judged by the level BackpackLook
        // reports.
        _gathering = (hitter == Player.m_localPlayer ? _charm : BackpackLook.LevelOf(hitter)) >= 2;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
    private static void LogHit(HitData hit) => Gatherer(hit);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
    private static System.Exception LogDone(System.Exception __exception) { _gathering = false; return __exception; }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    private static void TreeHit(HitData hit) => Gatherer(hit);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    private static System.Exception TreeDone(System.Exception __exception) { _gathering = false; return __exception; }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    private static void RockHit(HitData hit) => Gatherer(hit);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    private static System.Exception RockDone(System.Exception __exception) { _gathering = false; return __exception; }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    private static void VeinHit(HitData hit) => Gatherer(hit);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    private static System.Exception VeinDone(System.Exception __exception) { _gathering = false; return __exception; }

    // Drops that count as gathered: wood, logs, elder bark, ores and scrap.
    private static bool Gathered(GameObject drop)
    {
        if (drop == null) return false;
        string name = drop.name;
        // Any name containing Wood counts, along with names ending in Ore, OreNew or Scrap.
        return name.Contains("Wood") || name == "RoundLog" || name == "ElderBark" || name.EndsWith("Ore") || name.EndsWith("OreNew") || name.EndsWith("Scrap");
    }

    // Now and then one of the gathered drops is added once more.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(DropTable), "GetDropList", new System.Type[] { })]
    private static void ForestLuck(List<GameObject> __result)
    {
        // The 10% roll happens once per drop list, not once per item.
        if (!_gathering || __result == null || __result.Count == 0 || Random.value >= GatherChance) return;
        List<GameObject> found = null;
        foreach (GameObject drop in __result) if (Gathered(drop)) (found ??= new List<GameObject>()).Add(drop);
        // One gathered entry is picked at random and added again, so an item listed twice is twice
        // as likely to be picked.
        if (found != null) __result.Add(found[Random.Range(0, found.Count)]);
    }

    // The tooltip tells the rows, the carry bonus and, with the biome packs on, every charm and from which level it comes.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static void TooltipShowsRows(ItemDrop.ItemData item, int qualityLevel, ref string __result)
    {
        if (__result == null || !Is(item)) return;
        if (!On)
        {
            __result += "\n\n<color=orange>" + Loc.T("backpack_off") + "</color>";
            return;
        }
        // Rows use quality clamped to 1..3, just as Rows does.
        __result += "\n\n<color=orange>" + Loc.T("backpack_rows", Mathf.Clamp(qualityLevel, 1, MostRows)) + "</color>";
        // Carry uses the same clamp as Refresh: 10 per level at quality 5 shows 50 with biome
        // packs and 30 without.
        int carry = CarryPerLevel != null ? Mathf.Clamp(CarryPerLevel.Value, 0, 30) * Mathf.Clamp(qualityLevel, 1, BiomesOn ? MostLevels : 3) : 0;
        if (carry > 0) __result += "\n<color=orange>" + Loc.T("backpack_carry", carry) + "</color>";
        if (!BiomesOn) return;

        int level = Mathf.Clamp(qualityLevel, 1, MostLevels);
        StringBuilder text = new();
        // The pack is named after the biome of its level, meadows at level 1.
        text.Append("\n\n").Append(Loc.T("backpack_pack_of", Loc.T("backpack_biome_" + Biomes[level - 1])));
        for (int i = 0; i < MostLevels; i++)
        {
            string charm = Loc.T("backpack_biome_" + Biomes[i]) + ": " + Loc.T("backpack_charm_" + Biomes[i]);
            // Charms up to the pack's level are shown in orange; later ones are grey and show the
            // level that unlocks them, i plus one.
            if (i < level) text.Append("\n<color=orange>").Append(charm).Append("</color>");
            else text.Append("\n<color=#8a8a8a>").Append(Loc.T("backpack_charm_later", i + 1, charm)).Append("</color>");
        }
        __result += text.ToString();
    }
}
