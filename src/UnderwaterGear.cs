/*
 * Builds a diving helmet, chest and leg piece, a trident, three sea-floor materials with their
 * pickables, and a wreck chest by cloning vanilla prefabs and registering them through Jotunn,
 * then uses Harmony patches to make the gear matter in play. Register runs each maker once, each
 * wrapped in Try so one failure leaves the rest. The makers share state: Made lets later makers
 * find items made earlier, Locked collects the forge recipes, and _set, _helmToken and
 * _tridentToken are captured during creation and read later. Call order matters: materials come
 * before pickables and the set effect before the armour. Worn and the multipliers read the
 * equipped slots, while the patches hide recipes until unlocked, add serpent drops and scale
 * trident hits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Everything that lets you swim for a while without breathing and reach the sea floor:
    // a diving helmet, chest and leg piece, a trident, the materials that come off the sea
    // floor and the wreck, a chest waiting in the hull, and the serpent's extra drops.
    [HarmonyPatch]
    internal static class UnderwaterGear
    {
        /// <summary>
        /// Vanilla prefabs that the new items are cloned from; if one is absent in the running
        /// game, Clone logs it and that item is skipped.
        /// </summary>
        private const string HelmBase = "HelmetIron";
        private const string ChestBase = "ArmorIronChest";
        private const string LegsBase = "ArmorIronLegs";
        private const string TridentBase = "SpearWolfFang";
        private const string MaterialBase = "Amber";
        private const string PickBase = "Pickable_Flint";
        private const string ChestSource = "shipwreck_karve_chest";
        private const int ChestSeed = 11;
        private const int LegsSeed = 12;
        private const string LegsDrop = "ArmorLeatherLegs";

        // The underwater switch is found by name, once, so this file holds no direct
        // reference to it.
        internal static bool On
        {
            get
            {
                // The lookup runs only on the first read; if the type or member is absent, both
                // handles stay null and On reads false from then on.
                if (!_lookedForSwitch)
                {
                    _lookedForSwitch = true;
                    Type underwater = typeof(UnderwaterGear).Assembly.GetType("CysaRa.Content.Underwater");
                    if (underwater != null)
                    {
                        _switchField = underwater.GetField("Enabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        // The property is tried only when no field named Enabled exists.
                        _switchProperty = _switchField == null
                            ? underwater.GetProperty("Enabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                            : null;
                    }
                }

                // The as cast yields null for a member of any other type, which also reads as
                // false.
                Synced<bool> value = (_switchField != null
                    ? _switchField.GetValue(null)
                    : _switchProperty?.GetValue(null, null)) as Synced<bool>;
                return value != null && value.Value;
            }
        }

        internal static bool Unlocked
        {
            // Both must hold, so with the switch off the recipes stay hidden even when
            // BossGates.Beaten reports true.
            get { return On && BossGates.Beaten("defeated_goblinking"); }
        }

        /// <summary>
        /// Looks first at items made here, then at ObjectDB once it exists, else at Jotunn's prefab
        /// registry. The made != null test also rejects a destroyed Unity object, because Unity
        /// overloads equality.
        /// </summary>
        internal static GameObject ItemPrefab(string name)
        {
            ItemDrop made;
            if (Made.TryGetValue(name, out made) && made != null)
            {
                return made.gameObject;
            }

            return ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(name)
                : PrefabManager.Instance.GetPrefab(name);
        }

        internal static void Register()
        {
            // _registered is set before any maker runs, so a maker that throws is not retried by a
            // second call.
            if (_registered)
            {
                return;
            }

            _registered = true;

            int made = 0;
            made += Try("sea floor materials", MakeMaterials);
            made += Try("diving set effect", MakeSetEffect);
            made += Try("diving armour", MakeArmour);
            made += Try("trident", MakeTrident);
            made += Try("sea floor finds", MakePickables);
            made += Try("wreck chest", MakeWreckChest);
            made += Try("sea lung and meads", UnderwaterPotions.Register);
            made += Try("sea chart", UnderwaterSonar.Register);
            made += Try("sea guardians", UnderwaterGuardians.Register);
            made += Try("sea ore", SeaOre.Register);
            made += Try("sea hoards", UnderwaterHoard.Register);

            // The eleven Try calls above are what "of 11" counts, and Made.Count only counts items
            // that went through Add; pickables and the chest are not in it.
            Plugin.Log.LogInfo(
                "Underwater gear: made " + made + " of 11 parts, " + Made.Count + " items, looks from "
                + (GearLooks.FromBundle ? "the mp_underwater_gear bundle" : "the built in models") + ". Recipes wait for Underwater world and Yagluth.");
        }

        /// <summary>
        /// Turns success into 1 and an exception into 0 for Register's tally, logging the exception
        /// instead of letting it stop registration.
        /// </summary>
        private static int Try(string what, System.Action make)
        {
            try
            {
                make();
                return 1;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Underwater gear could not make the " + what + ", so it is left out. Everything else is unaffected. " + ex);
                return 0;
            }
        }

        private static GameObject Clone(string name, string from)
        {
            // Null here means the item already exists, for example from an earlier registration,
            // and is skipped silently; only a missing base is logged.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return null;
            }

            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning("Underwater gear found no " + from + " in this build of the game, so " + name + " is left out.");
                return null;
            }

            return PrefabManager.Instance.CreateClonedPrefab(name, from);
        }

        private static void Name(ItemDrop.ItemData.SharedData shared, string key, string prefab)
        {
            shared.m_name = Loc.Token(key);
            shared.m_description = Loc.Token(key + "_desc");
            // When Art.Icons gives null, the icons copied from the base prefab stay in place.
            Sprite[] icons = Art.Icons(prefab);
            if (icons != null)
            {
                shared.m_icons = icons;
            }
        }

        /// <summary>
        /// Amount is the crafting cost and perLevel the extra cost for upgrades, so
        /// R("MP_UW_Pearl", 0, 1) asks for no pearl to craft and one for upgrading.
        /// </summary>
        private static RequirementConfig R(string item, int amount, int perLevel = 0)
        {
            return new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = perLevel, Recover = true };
        }

        private static void Add(GameObject prefab, ItemConfig config)
        {
            // Materials pass a null config, so they get no recipe and never enter Locked.
            CustomItem item = config != null ? new CustomItem(prefab, false, config) : new CustomItem(prefab, false);
            bool added = ItemManager.Instance.AddItem(item);
            if (!added)
            {
                Plugin.Log.LogWarning("Underwater gear could not add " + prefab.name + " to the game.");
                return;
            }

            // Recorded only after a successful add, so ItemPrefab never returns an item the game
            // refused.
            Made[prefab.name] = prefab.GetComponent<ItemDrop>();

            if (item.Recipe?.Recipe != null)
            {
                Locked.Add(item.Recipe.Recipe);
            }
        }

        // Every recipe is made at a level three forge.
        private static ItemConfig Forge(string key, params RequirementConfig[] needs)
        {
            return new ItemConfig
            {
                Name = Loc.Token(key),
                Description = Loc.Token(key + "_desc"),
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 3,
                Requirements = needs,
            };
        }

        private static void MakeMaterials()
        {
            // Arguments are key, prefab, look, weight, glint and model size; coral keeps no glint,
            // while sea glass and pearl keep the amber clone's sparkles.
            Material("uw_item_coral", "MP_UW_Coral", "Coral", 0.5f, false, 0.3f);
            Material("uw_item_seaglass", "MP_UW_SeaGlass", "SeaGlass", 0.2f, true, 0.18f);
            Material("uw_item_pearl", "MP_UW_Pearl", "Pearl", 0.1f, true, 0.13f);
        }

        private static void Material(string key, string prefab, string look, float weight, bool glint, float size)
        {
            GameObject prefabInstance = Clone(prefab, MaterialBase);
            if (prefabInstance == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = prefabInstance.GetComponent<ItemDrop>().m_itemData.m_shared;
            Name(shared, key, prefab);
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 50;
            shared.m_weight = weight;
            // The trade value is worked out by UnderwaterGearMath from the prefab name.
            shared.m_value = UnderwaterGearMath.ValueOf(prefab);
            shared.m_teleportable = true;

            // The glint, or none: without it the clone's sparkles are removed.
            if (!glint)
            {
                // Only components on the root object are removed, not on its children. Renderers
                // go first because Unity refuses to destroy a ParticleSystem while its
                // ParticleSystemRenderer still depends on it.
                foreach (ParticleSystemRenderer renderer in prefabInstance.GetComponents<ParticleSystemRenderer>())
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                }

                foreach (ParticleSystem system in prefabInstance.GetComponents<ParticleSystem>())
                {
                    UnityEngine.Object.DestroyImmediate(system);
                }
            }

            Transform model = Find(prefabInstance.transform, "model");
            // Falls back to the root when the clone has no child named model.
            GearLooks.Replace(model != null ? model.gameObject : prefabInstance, look, true, size, prefabInstance.transform);
            Add(prefabInstance, null);
        }

        private static void MakeSetEffect()
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_MP_UW_DivingSet";
            se.m_name = Loc.Token("uw_gear_set_name");
            se.m_tooltip = Loc.Token("uw_gear_set_tip");
            se.m_icon = Art.Sprite("MP_UW_DivingHelmet");
            // A zero time to live keeps the effect on for as long as the set is worn.
            se.m_ttl = 0f;

            // Fractional changes: swimming a quarter faster and using a quarter less stamina while
            // swimming.
            se.m_swimSpeedModifier = 0.25f;
            se.m_swimStaminaUseModifier = -0.25f;

            bool added = ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            if (!added)
            {
                Plugin.Log.LogWarning("Underwater gear could not add the diving set effect, so the set only helps with breath.");
                return;
            }

            // _set is assigned only on success; MakeArmour runs after this and copies it into each
            // piece, so a failed add leaves the pieces with no set effect.
            _set = se;
        }

        private static void MakeArmour()
        {
            // Each piece is independent, and a piece whose clone returns null is simply skipped.
            GameObject helm = Clone("MP_UW_DivingHelmet", HelmBase);
            if (helm != null)
            {
                ItemDrop.ItemData.SharedData shared = helm.GetComponent<ItemDrop>().m_itemData.m_shared;
                Name(shared, "uw_item_helm", "MP_UW_DivingHelmet");
                Armour(shared, 4f, 0f);
                shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;

                // Worn compares the helmet slot's name against this token to tell whether the
                // diving helmet is the one worn.
                _helmToken = shared.m_name;

                Transform attach = Find(helm.transform, "attach");
                GearLooks.Replace(attach != null ? attach.gameObject : helm, "Helm", false, 0f, null);
                // Helmet costs 10 iron, 6 sea glass, 2 coral and 6 linen thread to craft, and each
                // upgrade adds 4 iron, 2 sea glass and 1 pearl.
                Add(helm, Forge("uw_item_helm", R("Iron", 10, 4), R("MP_UW_SeaGlass", 6, 2), R("MP_UW_Coral", 2),
                    R("LinenThread", 6), R("MP_UW_Pearl", 0, 1)));
            }

            GameObject chest = Clone("MP_UW_DivingChest", ChestBase);
            if (chest != null)
            {
                ItemDrop.ItemData.SharedData shared = chest.GetComponent<ItemDrop>().m_itemData.m_shared;
                Name(shared, "uw_item_chest", "MP_UW_DivingChest");
                Armour(shared, 12f, -0.05f);

                // The chest and legs use different seeds, 11 and 12, so they are not given the
                // same input.
                GearLooks.Rust(chest, shared, ChestSeed);
                GearLooks.OnBone(chest, "Spine2", "Collar");
                GearLooks.OnBone(chest, "Hips", "Belt");
                Add(chest, Forge("uw_item_chest", R("Iron", 14, 5), R("MP_UW_Coral", 8, 3), R("MP_UW_Pearl", 2, 1),
                    R("LinenThread", 10)));
            }

            GameObject legs = Clone("MP_UW_DivingLegs", LegsBase);
            if (legs != null)
            {
                ItemDrop.ItemData.SharedData shared = legs.GetComponent<ItemDrop>().m_itemData.m_shared;
                Name(shared, "uw_item_legs", "MP_UW_DivingLegs");
                Armour(shared, 12f, -0.05f);

                GearLooks.Dropped(legs, LegsDrop);
                GearLooks.Rust(legs, shared, LegsSeed);
                GearLooks.OnBone(legs, "LeftLeg", "KneeL");
                GearLooks.OnBone(legs, "RightLeg", "KneeR");
                Add(legs, Forge("uw_item_legs", R("Iron", 12, 4), R("MP_UW_Coral", 6, 2), R("MP_UW_SeaGlass", 4, 2),
                    R("LinenThread", 8), R("MP_UW_Pearl", 0, 1)));
            }
        }

        private static void Armour(ItemDrop.ItemData.SharedData shared, float weight, float movement)
        {
            // All three pieces share these numbers. At quality 4 the armour is 24 + 2 × 3 = 30 and
            // the durability 1000 + 200 × 3 = 1600.
            shared.m_armor = 24f;
            shared.m_armorPerLevel = 2f;
            shared.m_maxDurability = 1000f;
            shared.m_durabilityPerLevel = 200f;
            shared.m_maxQuality = 4;
            shared.m_weight = weight;
            shared.m_movementModifier = movement;
            // Clears any damage modifiers the cloned iron piece carried, so the diving pieces give
            // no resistances.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            // No effect on a single piece; the set effect comes with all three.
            shared.m_equipStatusEffect = null;
            // This set name is also what Ours checks, so the two strings must stay the same.
            shared.m_setName = "mp_uw_diving";
            shared.m_setSize = 3;
            // Reads _set, so it is null if MakeSetEffect failed or has not run yet.
            shared.m_setStatusEffect = _set;
        }

        private static void MakeTrident()
        {
            GameObject item = Clone("MP_UW_Trident", TridentBase);
            if (item == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            Name(shared, "uw_item_trident", "MP_UW_Trident");

            // Pierce only, 90 at first and 6 more per upgrade, so 108 at quality 4.
            shared.m_damages = new HitData.DamageTypes { m_pierce = 90f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = 6f };
            shared.m_maxDurability = 200f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_maxQuality = 4;
            shared.m_weight = 2f;

            // TridentInWater recognises the trident by this name and does nothing while it is
            // still null.
            _tridentToken = shared.m_name;

            Transform attach = Find(item.transform, "attach");
            GearLooks.Replace(attach != null ? attach.gameObject : item, "Trident", false, 0f, null);
            GearLooks.Thrown(item, shared);
            Add(item, Forge("uw_item_trident", R("BlackMetal", 10, 4), R("FineWood", 6), R("MP_UW_Coral", 6, 2),
                R("MP_UW_Pearl", 2, 1)));
        }

        // Pickables on the sea floor. The pearl's shell stays and only the pearl inside
        // is hidden when picked.
        private static void MakePickables()
        {
            // Arguments are amount per pick and respawn in minutes; sea glass gives 3 and has a
            // respawn of 0, so its hide target is left as the clone had it.
            Pickable("MP_UW_PickCoral", "MP_UW_Coral", "uw_loc_pick_coral", "PickCoral", null, 2, 300f);
            Pickable("MP_UW_PickSeaGlass", "MP_UW_SeaGlass", "uw_loc_pick_seaglass", "PickSeaGlass", null, 3, 0f);
            Pickable("MP_UW_PickPearl", "MP_UW_Pearl", "uw_loc_pick_pearl", "PickPearlShell", "PickPearl", 1, 600f);
        }

        private static void Pickable(string name, string item, string key, string look, string hidden, int amount, float respawn)
        {
            // The item must already exist, which is why MakeMaterials runs before this in
            // Register.
            GameObject drop = ItemPrefab(item);
            if (drop == null)
            {
                Plugin.Log.LogWarning("Underwater gear has no " + item + " to put in " + name + ", so it is left out.");
                return;
            }

            GameObject prefab = Clone(name, PickBase);
            if (prefab == null)
            {
                return;
            }

            Pickable pickable = prefab.GetComponent<Pickable>();
            pickable.m_itemPrefab = drop;
            pickable.m_amount = amount;
            pickable.m_respawnTimeMinutes = respawn;
            pickable.m_overrideName = Loc.Token(key);

            // Nothing beside the item itself.
            pickable.m_extraDrops = new DropTable();

            Transform model = Find(prefab.transform, "model");
            GameObject raised = GearLooks.Replace(model != null ? model.gameObject : prefab, look, true, 0f, null);
            if (hidden != null)
            {
                // The shell stays visible and the extra pearl object from GearLooks.Extra is what
                // disappears when picked.
                pickable.m_hideWhenPicked = GearLooks.Extra(model != null ? model.gameObject : prefab, hidden);
            }
            else if (respawn > 0f)
            {
                // A respawning find hides its own model while it grows back.
                pickable.m_hideWhenPicked = raised;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private static void MakeWreckChest()
        {
            GameObject chest = Clone("MP_UW_WreckChest", ChestSource);
            if (chest == null)
            {
                return;
            }

            Container container = chest.GetComponent<Container>();
            // Without a Container component the chest is still added, but keeps the base name and
            // contents.
            if (container != null)
            {
                container.m_name = Loc.Token("uw_loc_wreck_chest");
                container.m_defaultItems = Loot();
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(chest, false));
        }

        // What a wreck chest holds: two to four different things, drawn by weight.
        internal static DropTable Loot()
        {
            // One of each means no item repeats among the two to four picks.
            DropTable table = new DropTable { m_dropMin = 2, m_dropMax = 4, m_dropChance = 1f, m_oneOfEach = true };

            // Weights are relative: coins at 1 are drawn far more often than the necklace at 0.15.
            Drop(table, "Coins", 15, 45, 1f);
            Drop(table, "MP_UW_SeaGlass", 2, 5, 1f);
            Drop(table, "MP_UW_Coral", 2, 4, 1f);
            Drop(table, "MP_UW_Pearl", 1, 2, 0.6f);
            Drop(table, MaterialBase, 1, 3, 0.7f);
            Drop(table, "AmberPearl", 1, 2, 0.5f);
            Drop(table, "Iron", 2, 5, 0.5f);
            Drop(table, "Ruby", 1, 1, 0.3f);
            Drop(table, "SilverNecklace", 1, 1, 0.15f);

            return table;
        }

        private static void Drop(DropTable table, string item, int min, int max, float weight)
        {
            // Items that cannot be found are left out, so the table can hold fewer than nine
            // entries.
            GameObject prefab = ItemPrefab(item);
            if (prefab == null)
            {
                return;
            }

            table.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = min, m_stackMax = max, m_weight = weight });
        }

        internal static Transform Find(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // Inactive children are searched too, and the root itself is included; the first match
            // in Unity's order wins.
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == name)
                {
                    return transform;
                }
            }

            return null;
        }

        private static bool Ours(ItemDrop.ItemData item)
        {
            // Any item carrying the diving set name counts, whatever its prefab.
            return item != null && item.m_shared != null && item.m_shared.m_setName == "mp_uw_diving";
        }

        // One per piece of the set worn in its slot.
        internal static int Worn(Player player, out bool helm)
        {
            helm = false;
            // If any slot field could not be bound, nothing counts as worn and helm stays false.
            if (player == null || HelmetSlot == null || ChestSlot == null || LegSlot == null)
            {
                return 0;
            }

            ItemDrop.ItemData hat = HelmetSlot(player);
            // helm needs the worn helmet to be the diving helmet by name, not only a piece of the
            // set. Wearing helmet and chest gives count 2 and helm true.
            helm = Ours(hat) && hat.m_shared.m_name == _helmToken;

            int count = 0;
            if (Ours(hat))
            {
                count++;
            }

            if (Ours(ChestSlot(player)))
            {
                count++;
            }

            if (Ours(LegSlot(player)))
            {
                count++;
            }

            return count;
        }

        internal static float BreathMultiplier(Player player)
        {
            int worn;
            bool helm;
            worn = Worn(player, out helm);
            // The helmet flag and the piece count are both passed on, so UnderwaterGearMath can
            // treat the helmet apart from the count.
            return UnderwaterGearMath.Breath(helm, worn);
        }

        internal static float DiveMultiplier(Player player)
        {
            bool helm;
            // Only the count matters for diving speed; the helmet flag is discarded.
            return UnderwaterGearMath.DiveSpeed(Worn(player, out helm));
        }

        // The recipes stay hidden until the gear is unlocked.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static void HideUntilYagluth(Player __instance, ref List<Recipe> available)
        {
            // Nothing is filtered when no recipe was locked, once the gear is unlocked, or under
            // the no-cost cheat.
            if (Locked.Count == 0 || available == null || __instance == null || Unlocked || __instance.NoCostCheat())
            {
                return;
            }

            // Filters the list the game has just built, so locked recipes never reach the crafting
            // menu.
            available.RemoveAll(recipe => recipe != null && Locked.Contains(recipe));
        }

        // A killed serpent may also drop a pearl and some sea glass.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void SerpentFinds(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Runs when this switch or Diving.On is set, and only for prefabs named exactly
            // Serpent.
            if (__result == null || __instance == null || (!On && !Diving.On) || Utils.GetPrefabName(__instance.gameObject) != "Serpent")
            {
                return;
            }

            GameObject pearl = ItemPrefab("MP_UW_Pearl");
            GameObject glass = ItemPrefab("MP_UW_SeaGlass");
            // About half of the kills add one pearl.
            if (pearl != null && UnityEngine.Random.value < 0.5f)
            {
                __result.Add(new KeyValuePair<GameObject, int>(pearl, 1));
            }

            if (glass != null && UnityEngine.Random.value < 0.6f)
            {
                // Unity's integer Range excludes the upper bound, so this adds 1 to 3 sea glass on
                // about 60% of the kills.
                __result.Add(new KeyValuePair<GameObject, int>(glass, UnityEngine.Random.Range(1, 4)));
            }
        }

        // Scales the local player's trident hits on targets that are swimming or in water.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void TridentInWater(Character __instance, HitData hit)
        {
            // As a prefix this changes the hit before Character.Damage handles it.
            if (hit == null || __instance == null || _tridentToken == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Only hits whose attacker is the local player count, and never the local player
            // hitting themselves.
            if (player == null || hit.m_attacker != player.GetZDOID() || __instance == player)
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            float factor = UnderwaterGearMath.TridentFactor(
                weapon != null && weapon.m_shared != null && weapon.m_shared.m_name == _tridentToken,
                __instance.IsSwimming() || __instance.InWater());
            // A factor of exactly 1 means no change, so the hit is left untouched.
            if (factor != 1f)
            {
                hit.m_damage.Modify(factor);
            }
        }

        /// <summary>
        /// Field references to Humanoid's equipped-item fields, read by Worn; Worn treats a null
        /// reference as nothing worn.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetSlot = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestSlot = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegSlot = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_legItem");

        /// <summary>
        /// Recipes produced by Add for the forge items, filtered out by HideUntilYagluth.
        /// </summary>
        private static readonly HashSet<Recipe> Locked = new HashSet<Recipe>();
        /// <summary>
        /// Keyed by prefab name with ordinal comparison, so lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> Made = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        private static bool _registered;
        private static bool _lookedForSwitch;
        private static FieldInfo _switchField;
        private static PropertyInfo _switchProperty;
        private static SE_Stats _set;
        /// <summary>
        /// Both stay null until their items are made, and the checks that read them fail while
        /// null.
        /// </summary>
        private static string _helmToken;
        private static string _tridentToken;
    }
}
