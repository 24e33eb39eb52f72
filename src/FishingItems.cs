/*
 * Builds the fishing content as clones of game prefabs: new fish, catches, foods, cauldron dishes,
 * gear, a crab pot container and a fish plaque, registered through Jotunn. Register runs the
 * makers in an order where later ones use items made earlier, and files each created Recipe into
 * land, sea or dish lists that Apply switches on or off from the fishing settings. Harmony patches
 * link the new fish and the roasts into cooking stations, block roasts while dishes are off, route
 * the net, trawl, pot kit and bottle to fishing actions, and add catch size to tooltips. The
 * remaining helpers hand out catches, chest loot and a starter kit, dropping items in front of the
 * player when the inventory is full.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;


namespace CysaRa.Content {

    /// <summary>
    /// Lets Harmony find the patch methods declared in this class; all registration state lives in
    /// its static fields, so there is one shared set for the whole session.
    /// </summary>
    [HarmonyPatch]
    internal static class FishingItems {

        // ---- what we make ------------------------------------------------
        internal const string Crab = "MP_Crab";
        internal const string Lobster = "MP_Lobster";
        internal const string Bottle = "MP_MessageBottle";
        internal const string Seaweed = "MP_Seaweed";
        internal const string Oyster = "MP_Oyster";
        internal const string Pearl = "MP_Pearl";
        /// <summary>
        /// UseFishingThing switches on the dropped prefab's name, so Net, Trawl, PotKit and Bottle
        /// must stay equal to the names these items are cloned under.
        /// </summary>
        internal const string Net = "MP_FishingNet";
        internal const string Trawl = "MP_Trawl";
        internal const string PotKit = "MP_CrabPotKit";
        /// <summary>
        /// Pot is the placed container built by MakePot; PotKit is the item that MakePot sets as
        /// its only build cost when the kit exists.
        /// </summary>
        internal const string Pot = "MP_CrabPot";
        internal const string Plaque = "MP_FishPlaque";

        /// <summary>
        /// Keys into ItemData.m_customData written by GiveFish and read back by TooltipShowsSize;
        /// numbers are stored as strings formatted with the invariant culture, so a decimal point
        /// is stored, never a comma.
        /// </summary>
        internal const string KgKey = "MP_fish_kg";
        internal const string CmKey = "MP_fish_cm";
        internal const string ByKey = "MP_fish_by";
        internal const string DayKey = "MP_fish_day";


        // Most of the fish dishes are cooked in the cauldron; the raw pie is
        // prepped at the table.
        private const string Cauldron = "piece_cauldron";
        private const string PrepTable = "piece_preptable";


        /// <summary>
        /// Set only when AddPiece accepts the plaque; Apply toggles its m_enabled so the plaque
        /// follows the land setting.
        /// </summary>
        private static Piece _plaque;
        /// <summary>
        /// Set before any work starts, so a second Register returns at once, even after a first
        /// attempt that threw part way.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Location names ReadBottle picks from at random before pinning the closest one of that
        /// name.
        /// </summary>
        private static readonly string[] Wrecks = {
            "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04"
        };

        // ---- register ----------------------------------------------------

        private static readonly List<Recipe> LandRecipes = new List<Recipe>();
        /// <summary>
        /// Vanilla Recipe objects behind the Jotunn items; Keep fills both lists for the lure,
        /// foods and gear, and BaitRecipe adds to LandRecipes. Apply sets m_enabled on every entry.
        /// </summary>
        private static readonly List<Recipe> SeaRecipes = new List<Recipe>();

        private static readonly List<CustomRecipe> PendingLand = new List<CustomRecipe>();
        private static readonly List<CustomRecipe> PendingSea = new List<CustomRecipe>();
        /// <summary>
        /// Every prefab name this class added, compared ordinally; Clone, MakePot and MakePlaque
        /// add to it and Register logs its count.
        /// </summary>
        private static readonly HashSet<string> Made = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Dish prefab names; GrilledTrout and CinderPie get no recipe of their own and come from
        /// the station conversions listed in Roasts.
        /// </summary>
        internal const string GrilledTrout = "MP_GrilledTrout";
        internal const string CarpPot = "MP_CarpPot";
        internal const string EelBroth = "MP_EelBroth";
        internal const string HoneyMackerel = "MP_HoneyMackerel";
        internal const string CharChowder = "MP_CharChowder";
        internal const string BreamBake = "MP_BreamBake";
        internal const string SwordfishSteak = "MP_SwordfishSteak";
        internal const string GlowgillGlaze = "MP_GlowgillGlaze";

        internal const string CinderBroth = "MP_CinderBroth";
        internal const string CinderPieRaw = "MP_CinderPieRaw";
        internal const string CinderPie = "MP_CinderPie";
        internal const string CodChowder = "MP_CodChowder";
        internal const string LegendFillet = "MP_LegendFillet";
        internal const string FishSupper = "MP_FishSupper";
        internal const string NjordBanquet = "MP_NjordBanquet";

        /// <summary>
        /// The nine legendary fish; MakeFillet turns each into a pick-one ingredient of the Legend
        /// Fillet.
        /// </summary>
        private static readonly string[] Legends = {
            "MP_Fish_Goldfin", "MP_Fish_Mossjaw", "MP_Fish_DraugrMaw",
            "MP_Fish_Frostfin", "MP_Fish_Whiskers", "MP_Fish_Shadowfin",
            "MP_Fish_SurtrTongue", "MP_Fish_Whitebeard", "MP_Fish_NjordsPride"
        };

        /// <summary>
        /// Dish recipes, kept apart from LandRecipes and SeaRecipes because ApplyDishes also checks
        /// the dishes setting before enabling them.
        /// </summary>
        private static readonly List<Recipe> DishLand = new List<Recipe>();
        private static readonly List<Recipe> DishSea = new List<Recipe>();

        /// <summary>
        /// Entry point; builds every item once, hooks the later linking and toggling steps, and
        /// logs how many prefabs were added.
        /// </summary>
        internal static void Register() {
            if (_registered) return;
            _registered = true;

            // One try covers all makers, so an exception in one skips those after it while items
            // already added stay registered.
            try {
                // Order matters: the lure must exist before MakeFish hands it to the fish, the
                // catches before MakeFoods asks for Crab, Lobster, Seaweed and Oyster, and
                // MakeGear before MakePot looks up the pot kit.
                MakeLure();
                MakeFish();
                MakeCatches();
                MakeFoods();
                MakeDishes();
                MakeGear();
                MakePot();
                MakePlaque();
                MakeBaitRecipes();

                // Inside the same try, so the rod is not registered either when an earlier maker
                // throws.
                FishingRod.Register();

                // Apply runs on each config change and once pieces are registered; Linked waits
                // until ObjectDB holds its items so the game's fish recipes exist to extend.
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Linked;
                PieceManager.OnPiecesRegistered += Apply;

                Plugin.Log.LogInfo($"Fishing: registered {Made.Count} fish, catches, foods and gear.");
            } catch (Exception e) {
                Plugin.Log.LogError($"Fishing could not build all of its items, so some fishing content is missing this session. The minigame itself still runs. {e}");
            }
        }

        /// <summary>
        /// True when either the prefab cache or the item registry already holds the name, which
        /// lets each maker return early instead of cloning twice.
        /// </summary>
        private static bool Exists(string name) {
            return PrefabManager.Instance.GetPrefab(name) != null
                || ItemManager.Instance.GetItem(name) != null;
        }

        /// <summary>
        /// Copies a source item prefab under a new name, rescales and tints it, sets name and
        /// description tokens, lets tune adjust the shared data, then hands it to ItemManager.
        /// Returns null when the name is taken, the source is missing, the clone lacks an ItemDrop
        /// or the manager refuses it; callers pass that null on to Keep or Ate, which ignore it.
        /// </summary>
        private static CustomItem Clone(string name, string source, string key,
            Color tint, float share, Vector3 scale, Action<ItemDrop.ItemData.SharedData> tune,
            ItemConfig config = null) {

            // A name already present yields null, so no second recipe is recorded for it.
            if (Exists(name)) return null;
            if (PrefabManager.Instance.GetPrefab(source) == null) {
                Plugin.Log.LogWarning($"Fishing: {source} is missing, so {name} is not made.");
                return null;
            }

            var go = PrefabManager.Instance.CreateClonedPrefab(name, source);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            // Vector3.one leaves the size alone; any other value multiplies per axis, e.g. (1.1,
            // 0.5, 1.1) on the crab makes the source fish wider and half as tall.
            if (scale != Vector3.one) {
                go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            }
            // A share of zero leaves both model and icon untouched; shared: true writes new
            // material copies onto the clone, so instances spawned from it inherit the tint.
            if (share > 0f) Paint(go, tint, share, shared: true);

            var shared = drop.m_itemData.m_shared;
            // The description key is always the name key with _desc appended, matching what Cooked
            // writes into the recipe config.
            shared.m_name = Loc.Token(key);
            shared.m_description = Loc.Token(key + "_desc");

            // Only the first icon is tinted and it replaces the whole array; when TintIcon returns
            // null the original icons stay.
            if (share > 0f && shared.m_icons != null && shared.m_icons.Length > 0) {
                var icon = TintIcon(shared.m_icons[0], tint, share, name);
                if (icon != null) shared.m_icons = new[] { icon };
            }

            // Clones of fish carry a Fish component with its own display name, kept equal to the
            // item's name.
            var fish = go.GetComponent<Fish>();
            if (fish != null) fish.m_name = shared.m_name;

            // Runs after the name and icon are set, so tune has the last word on the shared data.
            if (tune != null) tune(shared);

            // Jotunn creates a recipe only from a config, so items made with none have no crafting
            // recipe here.
            var custom = config != null
                ? new CustomItem(go, fixReference: false, config)
                : new CustomItem(go, fixReference: false);

            // Only an item the manager accepts is recorded in Made and returned.
            if (ItemManager.Instance.AddItem(custom)) {
                Made.Add(name);
                return custom;
            }
            return null;
        }

        /// <summary>
        /// Recipe config using the same name and description tokens as the item; the station level
        /// is 1 here and CookedAt raises it.
        /// </summary>
        private static ItemConfig Cooked(string key, string station, int amount, params RequirementConfig[] needs) {
            return new ItemConfig {
                Name = Loc.Token(key),
                Description = Loc.Token(key + "_desc"),
                CraftingStation = station,
                MinStationLevel = 1,
                Amount = amount,
                Requirements = needs
            };
        }

        /// <summary>
        /// Every requirement made through this helper, including those of the plaque piece, has
        /// Recover set.
        /// </summary>
        private static RequirementConfig R(string item, int amount) {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        /// <summary>
        /// Null-safe: a skipped Clone or an item without a recipe adds nothing. The sea flag picks
        /// which Apply setting governs the recipe.
        /// </summary>
        private static void Keep(CustomItem custom, bool sea) {
            if (custom?.Recipe?.Recipe != null) (sea ? SeaRecipes : LandRecipes).Add(custom.Recipe.Recipe);
        }

        // ---- the lure ----------------------------------------------------

        private static void MakeLure() {
            // Crafted at the workbench from five bait, one amber and two feathers; kept as a land
            // recipe, so Fishing.On alone controls it.
            Keep(
                Clone("MP_LegendLure", "FishingBait", "fish_item_lure",
                    new Color(1f, 0.82f, 0.35f), 0.6f, Vector3.one,
                    s => {
                        // Worth nothing to sell on its own.
                        s.m_value = 0;
                    },
                    Cooked("fish_item_lure", CraftingStations.Workbench, 1,
                        R("FishingBait", 5), R("Amber", 1), R("Feathers", 2))),
                sea: false);
        }

        // ---- fish --------------------------------------------------------

        private static void MakeFish() {
            // Vanilla kinds already exist in the game and are skipped; each other kind is cloned
            // from its Source fish with its own tint, share and scale.
            foreach (var kind in FishingKinds.All) {
                if (kind.Vanilla) continue;
                var k = kind;
                Clone(k.Prefab, k.Source, "fish_name_" + k.Key, k.Tint, k.TintShare, k.Scale,
                    s => {
                        s.m_value = k.Value;
                        // Weight grows with the scale's volume, clamped to 0.5..3, and never drops
                        // under 0.5: scale 1.2 on every axis gives 1.728, so a 2 kg source weighs
                        // 3.456; scale 0.5 gives 0.125, clamped to 0.5, so 2 kg becomes 1.
                        s.m_weight = Mathf.Max(0.5f, s.m_weight * Mathf.Clamp(k.Scale.x * k.Scale.y * k.Scale.z, 0.5f, 3f));
                    });
            }

            // Runs after the clones exist so the new fish receive the lure as well.
            GiveLureToFish();
        }


        /// <summary>
        /// Dishes need fishing on and the Recipes setting true; a null setting counts as off.
        /// </summary>
        internal static bool DishesOn {
            get { return Fishing.On && Fishing.Recipes != null && Fishing.Recipes.Value; }
        }

        // A bait every fish also takes.
        private static void GiveLureToFish() {
            // Looked up by name; if the lure was never made, no fish is changed.
            var bait = PrefabManager.Instance.GetPrefab("MP_LegendLure");
            var drop = bait != null ? bait.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            // Every kind, vanilla included, takes the lure at 0.9 chance; a kind whose prefab or
            // Fish component is missing is skipped.
            foreach (var kind in FishingKinds.All) {
                var prefab = PrefabManager.Instance.GetPrefab(kind.Prefab);
                var fish = prefab != null ? prefab.GetComponent<Fish>() : null;
                if (fish == null) continue;

                bool already = false;
                // Scans all bait settings so a fish that already takes the lure never gets a
                // second entry.
                foreach (var setting in fish.m_baits) {
                    if (setting != null && setting.m_bait == drop) already = true;
                }
                if (already) continue;

                fish.m_baits.Add(new Fish.BaitSetting { m_bait = drop, m_chance = 0.9f });
            }
        }

        // ---- catches and ingredients ------------------------------------

        private static void MakeCatches() {
            // None of the catches passes a config, so none has a crafting recipe; all sell for 0
            // except the pearl at 60.
            Clone(Crab, "Fish12", "fish_item_crab",
                new Color(0.85f, 0.3f, 0.2f), 0.7f, new Vector3(1.1f, 0.5f, 1.1f),
                s => s.m_value = 0);

            Clone(Lobster, "Fish10", "fish_item_lobster",
                new Color(0.8f, 0.25f, 0.15f), 0.75f, new Vector3(0.8f, 0.6f, 0.9f),
                s => s.m_value = 0);

            // Reading it marks a shipwreck on the map.
            string bottle = PrefabManager.Instance.GetPrefab("MeadTasty") != null ? "MeadTasty" : "MeadBaseTasty";
            // Uses MeadTasty when that prefab exists, otherwise MeadBaseTasty; if neither exists
            // Clone warns and no bottle is made.
            Clone(Bottle, bottle, "fish_item_bottle",
                new Color(0.6f, 0.85f, 0.7f), 0.55f, Vector3.one,
                s => {
                    // It is a note, not a drink.
                    s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    // Clearing the status effect and every food stat leaves nothing of the mead's
                    // effect on the clone, and the stack limit becomes 10.
                    s.m_consumeStatusEffect = null;
                    s.m_food = 0f;
                    s.m_foodStamina = 0f;
                    s.m_foodEitr = 0f;
                    s.m_foodBurnTime = 0f;
                    s.m_foodRegen = 0f;
                    s.m_isDrink = false;
                    s.m_maxStackSize = 10;
                    s.m_value = 0;
                });

            Clone(Seaweed, "Thistle", "fish_item_seaweed",
                new Color(0.25f, 0.45f, 0.25f), 0.7f, Vector3.one,
                s => s.m_value = 0);

            Clone(Oyster, "Flint", "fish_item_oyster",
                new Color(0.7f, 0.68f, 0.62f), 0.55f, Vector3.one,
                s => s.m_value = 0);

            // The only catch given a sell value.
            Clone(Pearl, "AmberPearl", "fish_item_pearl",
                new Color(0.96f, 0.95f, 0.92f), 0.8f, Vector3.one,
                s => s.m_value = 60);
        }

        // ---- food --------------------------------------------------------

        private static void Food(string name, string source, string key,
            Color tint, float hp, float stamina, float eitr, float regen, float seconds,
            bool sea, ItemConfig config) {

            // Shared maker for the basic foods: a fixed 0.45 tint share, the given food stats and
            // burn time in seconds, no sell value, and the recipe kept in the land or sea list.
            Keep(Clone(name, source, key, tint, 0.45f, Vector3.one,
                s => {
                    s.m_food = hp;
                    s.m_foodStamina = stamina;
                    s.m_foodEitr = eitr;
                    s.m_foodRegen = regen;
                    s.m_foodBurnTime = seconds;
                    s.m_value = 0;
                }, config),
                sea);
        }

        /// <summary>
        /// Stats run hp, stamina, eitr, regen, seconds; 1800 seconds is 30 minutes. The stew uses
        /// Cooked and needs cauldron level 1, the others the level passed to CookedAt.
        /// </summary>
        private static void MakeFoods() {
            Food("MP_FishStew", "SerpentStew", "fish_food_stew",
                new Color(0.75f, 0.6f, 0.4f), 40f, 30f, 0f, 2f, 1800f,
                sea: false,
                Cooked("fish_food_stew", Cauldron, 1,
                    R("FishRaw", 2), R("Carrot", 1), R("Mushroom", 2)));

            Food("MP_SmokedEel", "FishCooked", "fish_food_eel",
                new Color(0.4f, 0.3f, 0.22f), 30f, 55f, 0f, 3f, 1800f,
                sea: false,
                CookedAt("fish_food_eel", Cauldron, 2, 1,
                    R("MP_Fish_BogEel", 1), R("Resin", 1), R("Turnip", 1)));

            // Sea foods land in SeaRecipes, so they are craftable only while Fishing.SeaOn is
            // true; crab cakes make two per craft at cauldron level 4.
            Food("MP_CrabCakes", "FishAndBread", "fish_food_crabcakes",
                new Color(0.95f, 0.65f, 0.4f), 50f, 50f, 0f, 3f, 1800f,
                sea: true,
                CookedAt("fish_food_crabcakes", Cauldron, 4, 2,
                    R(Crab, 2), R("BarleyFlour", 1)));

            Food("MP_GrilledLobster", "FishCooked", "fish_food_lobster",
                new Color(0.95f, 0.4f, 0.25f), 60f, 40f, 0f, 4f, 1800f,
                sea: true,
                CookedAt("fish_food_lobster", Cauldron, 4, 1,
                    R(Lobster, 1), R("Onion", 1)));

            Food("MP_SeaPlatter", "FishWraps", "fish_food_platter",
                new Color(0.55f, 0.75f, 0.7f), 62f, 40f, 20f, 4f, 1800f,
                sea: true,
                CookedAt("fish_food_platter", Cauldron, 5, 1,
                    R("MP_Fish_Halibut", 1), R(Seaweed, 2), R(Oyster, 1)));
        }

        // ---- gear --------------------------------------------------------

        private static void MakeGear() {
            // The net and trawl stack to one and the pot kit to five; all three are sea recipes
            // and are used through UseFishingThing.
            Keep(Clone(Net, "LinenThread", "fish_item_net",
                new Color(0.75f, 0.68f, 0.5f), 0.5f, Vector3.one,
                s => { s.m_maxStackSize = 1; s.m_value = 0; },
                Cooked("fish_item_net", CraftingStations.Workbench, 1,
                    R("LinenThread", 6), R("FineWood", 2))),
                sea: true);

            // Made at the forge; UseFishingThing fits it with size 2 where the net gets 1.
            Keep(Clone(Trawl, "LinenThread", "fish_item_trawl",
                new Color(0.45f, 0.38f, 0.3f), 0.6f, Vector3.one,
                s => { s.m_maxStackSize = 1; s.m_value = 0; },
                Cooked("fish_item_trawl", CraftingStations.Forge, 1,
                    R("LinenThread", 16), R("Iron", 4), R("FineWood", 4))),
                sea: true);

            // A kit you build wherever you are going to fish.
            Keep(Clone(PotKit, "FineWood", "fish_item_potkit",
                new Color(0.5f, 0.35f, 0.22f), 0.55f, Vector3.one,
                s => { s.m_maxStackSize = 5; s.m_value = 0; },
                Cooked("fish_item_potkit", CraftingStations.Workbench, 1,
                    R("Wood", 8), R("Resin", 4))),
                sea: true);
        }

        /// <summary>
        /// Builds the crab pot as a shrunken wooden chest carrying a FishPot component, registered
        /// as a plain prefab rather than a hammer piece.
        /// </summary>
        private static void MakePot() {
            if (Exists(Pot)) return;
            if (PrefabManager.Instance.GetPrefab("piece_chest_wood") == null) return;

            var go = PrefabManager.Instance.CreateClonedPrefab(Pot, "piece_chest_wood");
            if (go == null) return;

            // 0.55 on every axis, so a chest one unit wide becomes 0.55.
            go.transform.localScale = go.transform.localScale * 0.55f;
            Paint(go, new Color(0.45f, 0.32f, 0.22f), 0.35f, shared: true);

            var container = go.GetComponent<Container>();
            if (container != null) {
                container.m_name = Loc.Token("fish_pot_name");
                // Three by two gives the pot six slots.
                container.m_width = 3;
                container.m_height = 2;
            }

            var wear = go.GetComponent<WearNTear>();
            if (wear != null) {
                // Out in the open it takes what the weather gives it.
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
            }

            var piece = go.GetComponent<Piece>();
            var kit = PrefabManager.Instance.GetPrefab(PotKit);
            if (piece != null) {
                piece.m_name = Loc.Token("fish_pot_name");
                piece.m_description = Loc.Token("fish_pot_desc");
                // With no crafting station set, the game asks for no workbench in range to place
                // it.
                piece.m_craftingStation = null;
                piece.m_canBeRemoved = true;
                // The chest's own build cost is replaced only when the kit exists; the single kit
                // is returned when the pot is removed.
                if (kit != null && kit.GetComponent<ItemDrop>() != null) {
                    piece.m_resources = new[] {
                        new Piece.Requirement { m_resItem = kit.GetComponent<ItemDrop>(), m_amount = 1, m_recover = true }
                    };
                }
            }

            // Added before registration so every instance spawned from the prefab carries a
            // FishPot.
            go.AddComponent<FishPot>();

            // Added through PrefabManager only, so the hammer does not offer it.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, fixReference: false));
            Made.Add(Pot);
        }

        // ---- the plaque --------------------------------------------------

        private static void MakePlaque() {
            // Clones the item stand into a hammer furniture piece built at the workbench for four
            // fine wood and four bronze nails.
            if (Exists(Plaque)) return;
            if (PrefabManager.Instance.GetPrefab("itemstand") == null) return;

            var go = PrefabManager.Instance.CreateClonedPrefab(Plaque, "itemstand");
            if (go == null) return;

            Paint(go, new Color(0.6f, 0.45f, 0.3f), 0.25f, shared: true);

            var stand = go.GetComponent<ItemStand>();
            if (stand != null) {
                stand.m_name = Loc.Token("fish_plaque_name");
                // Type Fish only, with an empty item list, no auto-attach and no guardian power,
                // so the stand displays a caught fish and grants nothing.
                stand.m_supportedTypes = new List<ItemDrop.ItemData.ItemType> { ItemDrop.ItemData.ItemType.Fish };
                stand.m_supportedItems = new List<ItemDrop>();
                stand.m_autoAttach = false;
                stand.m_canBeRemoved = true;
                stand.m_guardianPower = null;
            }

            var piece = new CustomPiece(go, fixReference: false, new PieceConfig {
                Name = Loc.Token("fish_plaque_name"),
                Description = Loc.Token("fish_plaque_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[] { R("FineWood", 4), R("BronzeNails", 4) }
            });

            // _plaque holds the game's Piece so Apply can switch it with the land setting.
            if (PieceManager.Instance.AddPiece(piece)) {
                _plaque = piece.Piece;
                Made.Add(Plaque);
            }
        }

        // ---- bait recipes ------------------------------------------------

        private static void BaitRecipe(string bait, int amount, params RequirementConfig[] needs) {
            // Recipe names are MP_Recipe_Fishing_ plus the bait name, all at workbench level 1; a
            // refused or null recipe is not tracked, so Apply never toggles it.
            var recipe = new CustomRecipe(new RecipeConfig {
                Name = "MP_Recipe_Fishing_" + bait,
                Item = bait,
                Amount = amount,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = needs
            });
            if (ItemManager.Instance.AddRecipe(recipe) && recipe.Recipe != null) LandRecipes.Add(recipe.Recipe);
        }

        private static void MakeBaitRecipes() {
            // One fish each from where the bait is used, so the tackle
            // carries the region instead of a number.
            BaitRecipe("FishingBait", 5,
                R("FishRaw", 1));

            // One raw fish gives five base bait; each regional bait takes ten base bait and one
            // fish and gives ten, e.g. ten FishingBait and one Fish2 give ten FishingBaitForest.
            BaitRecipe("FishingBaitForest", 10, R("FishingBait", 10), R("Fish2", 1));
            BaitRecipe("FishingBaitSwamp", 10, R("FishingBait", 10), R("Fish5", 1));
            BaitRecipe("FishingBaitCave", 10, R("FishingBait", 10), R("Fish4_cave", 1));
            BaitRecipe("FishingBaitPlains", 10, R("FishingBait", 10), R("Fish7", 1));
            BaitRecipe("FishingBaitOcean", 10, R("FishingBait", 10), R("Fish3", 1));
            BaitRecipe("FishingBaitMistlands", 10, R("FishingBait", 10), R("Fish9", 1));
            BaitRecipe("FishingBaitAshlands", 10, R("FishingBait", 10), R("Fish11", 1));
            BaitRecipe("FishingBaitDeepNorth", 10, R("FishingBait", 10), R("Fish10", 1));
        }

        // ---- link into the game ------------------------------------------

        private static void Linked() {
            // Runs once Jotunn reports items registered; without ObjectDB nothing is linked and
            // Apply is skipped as well.
            var odb = ObjectDB.instance;
            if (odb == null) return;

            try {
                // Every recipe that takes any one of several fish also takes
                // the new fish made from them.
                foreach (var recipe in odb.m_recipes) {
                    // Only pick-one recipes are extended, since an extra entry on an all-required
                    // recipe would become one more thing to pay.
                    if (recipe == null || !recipe.m_requireOnlyOneIngredient || recipe.m_resources == null) continue;

                    // Works on a copy and writes back only when something was added, leaving other
                    // recipes' arrays untouched.
                    var resources = new List<Piece.Requirement>(recipe.m_resources);
                    bool changed = false;

                    foreach (var kind in FishingKinds.All) {
                        if (kind.Vanilla) continue;

                        // The new fish copies its source fish's amount, per-level amount and
                        // recover flag; a recipe taking 1 Fish12 also accepts 1 of each kind
                        // cloned from Fish12.
                        var have = resources.Find(r => r != null && r.m_resItem != null && r.m_resItem.name == kind.Source);
                        var prefab = odb.GetItemPrefab(kind.Prefab);
                        if (have == null || prefab == null) continue;
                        // Skipped when the new fish is already listed, so a repeated
                        // OnItemsRegistered adds no duplicates.
                        if (resources.Exists(r => r != null && r.m_resItem != null && r.m_resItem.name == kind.Prefab)) continue;

                        resources.Add(new Piece.Requirement {
                            m_resItem = prefab.GetComponent<ItemDrop>(),
                            m_amount = have.m_amount,
                            m_amountPerLevel = have.m_amountPerLevel,
                            m_recover = have.m_recover
                        });
                        changed = true;
                    }

                    if (changed) recipe.m_resources = resources.ToArray();
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Fishing: the new fish could not join the game's fish recipes. {e.Message}");
            }

            // Runs last, so recipes and the plaque take the current settings once ObjectDB is
            // ready.
            Apply();
        }

        // The new fish cook the same way as the fish they were made from.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void LinkCooking(ZNetScene __instance) {
            // Postfix on ZNetScene.Awake: for each cooking station prefab, a conversion whose
            // input is a new fish's source gains a twin for the new fish with the same output and
            // cook time.
            try {
                var odb = ObjectDB.instance;
                foreach (var go in __instance.m_prefabs) {
                    var station = go != null ? go.GetComponent<CookingStation>() : null;
                    if (station == null || station.m_conversion == null) continue;

                    // Collected and added after the loop, since adding to m_conversion while
                    // enumerating it would throw.
                    var added = new List<CookingStation.ItemConversion>();
                    foreach (var conversion in station.m_conversion) {
                        if (conversion == null || conversion.m_from == null) continue;

                        foreach (var kind in FishingKinds.All) {
                            if (kind.Vanilla || kind.Source != conversion.m_from.name) continue;

                            // Jotunn's cache is tried first; when ObjectDB is null only that cache
                            // is used.
                            var prefab = PrefabManager.Instance.GetPrefab(kind.Prefab) ?? odb?.GetItemPrefab(kind.Prefab);
                            if (prefab == null) continue;
                            // Skips a fish the station already converts, so a later Awake does not
                            // add it again.
                            if (station.m_conversion.Exists(c => c != null && c.m_from != null && c.m_from.name == kind.Prefab)) continue;

                            added.Add(new CookingStation.ItemConversion {
                                m_from = prefab.GetComponent<ItemDrop>(),
                                m_to = conversion.m_to,
                                m_cookTime = conversion.m_cookTime
                            });
                        }
                    }
                    station.m_conversion.AddRange(added);
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Fishing: the new fish could not join the cooking stations. {e.Message}");
            }
        }

        // ---- cooking -----------------------------------------------------

        // The roasts: the station, what goes on it, and what comes off.
        private static readonly string[][] Roasts = {
            new[] { "piece_cookingstation", "MP_Fish_BrookTrout", GrilledTrout },
            new[] { "piece_cookingstation_iron", "MP_Fish_BrookTrout", GrilledTrout },
            new[] { "piece_oven", CinderPieRaw, CinderPie }
        };

        /// <summary>
        /// Cooked with the station level floored at 1: a level of 0 or less still asks for 1, and 5
        /// asks for the cauldron upgraded to level 5.
        /// </summary>
        private static Jotunn.Configs.ItemConfig CookedAt(string key, string station, int level, int amount, params Jotunn.Configs.RequirementConfig[] needs) {
            var cfg = Cooked(key, station, amount, needs);
            cfg.MinStationLevel = Mathf.Max(1, level);
            return cfg;
        }

        // ---- dishes ------------------------------------------------------

        private static void Dish(string name, string source, Color tint,
            float hp, float stamina, float eitr, float regen, float seconds,
            bool sea, ItemConfig config) {

            // Drops the first three characters and lowercases the rest: MP_CarpPot gives
            // fish_dish_carppot.
            string key = "fish_dish_" + name.Substring(3).ToLowerInvariant();
            // Dish tint share is fixed at 0.5; the recipe goes through Ate into DishLand or
            // DishSea.
            Ate(Clone(name, source, key, tint, 0.5f, Vector3.one, s => {
                s.m_food = hp;
                s.m_foodStamina = stamina;
                s.m_foodEitr = eitr;
                s.m_foodRegen = regen;
                s.m_foodBurnTime = seconds;
                s.m_value = 0;
            }, config), sea);
        }

        /// <summary>
        /// Same as Keep but for the dish lists, so ApplyDishes rather than Apply's own loops
        /// controls these recipes.
        /// </summary>
        private static void Ate(CustomItem custom, bool sea) {
            if (custom?.Recipe?.Recipe != null) (sea ? DishSea : DishLand).Add(custom.Recipe.Recipe);
        }

        /// <summary>
        /// Grilled Trout gets a null config and so no recipe; LinkRoasts adds it as the output of
        /// the trout roast.
        /// </summary>
        private static void MakeDishes() {
            // Table food: one fish, and a few supporting bits from its own
            // region.
            Dish(GrilledTrout, "FishCooked", new Color(0.85f, 0.62f, 0.38f),
                38f, 22f, 0f, 2f, 1500f, sea: false,
                null);

            Dish(CarpPot, "DeerStew", new Color(0.55f, 0.65f, 0.35f),
                30f, 30f, 0f, 3f, 1800f, sea: false,
                CookedAt("fish_dish_carppot", Cauldron, 1, 1,
                    R("MP_Fish_MossCarp", 1), R("Carrot", 2), R("MushroomYellow", 1)));

            Dish(EelBroth, "BlackSoup", new Color(0.45f, 0.4f, 0.32f),
                50f, 18f, 0f, 3f, 1500f, sea: false,
                CookedAt("fish_dish_eelbroth", Cauldron, 2, 1,
                    R("MP_Fish_BogEel", 1), R("Bloodbag", 1), R("Turnip", 2)));

            Dish(HoneyMackerel, "FishCooked", new Color(1f, 0.78f, 0.35f),
                26f, 48f, 0f, 2f, 1800f, sea: false,
                CookedAt("fish_dish_honeymackerel", Cauldron, 2, 2,
                    R("MP_Fish_Mackerel", 2), R("Honey", 1), R("Thistle", 1)));

            Dish(CharChowder, "OnionSoup", new Color(0.8f, 0.88f, 0.95f),
                24f, 58f, 0f, 2f, 1500f, sea: false,
                CookedAt("fish_dish_charchowder", Cauldron, 3, 1,
                    R("MP_Fish_IceChar", 1), R("Onion", 2), R("Mushroom", 1)));

            Dish(BreamBake, "LoxPie", new Color(1f, 0.82f, 0.45f),
                68f, 23f, 0f, 4f, 1800f, sea: false,
                CookedAt("fish_dish_breambake", Cauldron, 4, 1,
                    R("MP_Fish_Sunbream", 1), R("BarleyFlour", 3), R("Cloudberry", 2)));

            // The only sea dish, so it is also disabled while SeaOn is false; one craft makes
            // three.
            Dish(SwordfishSteak, "SerpentMeatCooked", new Color(0.7f, 0.78f, 0.9f),
                80f, 27f, 0f, 5f, 1500f, sea: true,
                CookedAt("fish_dish_swordfishsteak", Cauldron, 5, 3,
                    R("MP_Fish_Swordfish", 1), R("Onion", 2), R("MushroomJotunPuffs", 2)));

            // Carries the most eitr of any dish, 70.
            Dish(GlowgillGlaze, "YggdrasilPorridge", new Color(0.45f, 0.85f, 0.8f),
                24f, 24f, 70f, 3f, 1500f, sea: false,
                CookedAt("fish_dish_glowgillglaze", Cauldron, 5, 1,
                    R("MP_Fish_Glowgill", 1), R("Sap", 2), R("MushroomJotunPuffs", 2)));

            Dish(CinderBroth, "ScorchingMedley", new Color(1f, 0.6f, 0.35f),
                30f, 92f, 0f, 4f, 1500f, sea: false,
                CookedAt("fish_dish_cinderbroth", Cauldron, 6, 1,
                    R("MP_Fish_CinderEel", 1), R("Fiddleheadfern", 2), R("MushroomSmokePuff", 1)));

            // The raw pie is prepped at the table and baked in the oven, like
            // the Piquant Pie.
            Ate(Clone(CinderPieRaw, "PiquantPieUncooked", "fish_dish_cinderpieraw",
                new Color(1f, 0.62f, 0.4f), 0.45f, Vector3.one,
                s => s.m_value = 0,
                // Prepped at the table, not the cauldron.
                CookedAt("fish_dish_cinderpieraw", PrepTable, 1, 1,
                    R("MP_Fish_CinderEel", 1), R("Vineberry", 2), R("BarleyFlour", 4))), sea: false);

            // No recipe: LinkRoasts adds the oven conversion from the raw pie to this one, taking
            // 50 seconds.
            Dish(CinderPie, "PiquantPie", new Color(1f, 0.6f, 0.38f),
                100f, 33f, 0f, 6f, 1800f, sea: false,
                null);

            // The highest station level in the list, cauldron 7, and four ingredients.
            Dish(CodChowder, "FishSoup", new Color(0.92f, 0.9f, 0.85f),
                36f, 108f, 0f, 5f, 1800f, sea: false,
                CookedAt("fish_dish_codchowder", Cauldron, 7, 1,
                    R("MP_Fish_FrostCod", 1), R("Poteitr", 1), R("OatMilk", 1), R("Kale", 1)));

            // Must run before the two dishes below, which take LegendFillet as an ingredient.
            MakeFillet();

            // Legend Fillet stands in for the basic cut.
            Dish(FishSupper, "FishAndBread", new Color(0.95f, 0.75f, 0.5f),
                38f, 38f, 0f, 3f, 3000f, sea: false,
                CookedAt("fish_dish_fishsupper", Cauldron, 2, 4,
                    R(LegendFillet, 1), R("Carrot", 2), R("Turnip", 2), R("Honey", 2)));

            // Two fillets make four banquets at cauldron level 6; 3000 seconds is 50 minutes.
            Dish(NjordBanquet, "MeatPlatter", new Color(0.6f, 0.75f, 0.95f),
                72f, 72f, 36f, 6f, 3000f, sea: false,
                CookedAt("fish_dish_njordbanquet", Cauldron, 6, 4,
                    R(LegendFillet, 2), R("Vineberry", 2), R("MushroomJotunPuffs", 2), R("Fiddleheadfern", 2)));
        }

        // Any one of the nine legendary fish makes the fillet.
        private static void MakeFillet() {
            // One requirement per legendary fish; with RequireOnlyOneIngredient any single one of
            // them yields four fillets at cauldron level 1.
            var needs = new List<RequirementConfig>();
            foreach (var fish in Legends) needs.Add(R(fish, 1));

            var config = CookedAt("fish_dish_legendfillet", Cauldron, 1, 4, needs.ToArray());
            config.RequireOnlyOneIngredient = true;

            Ate(Clone(LegendFillet, "FishRaw", "fish_dish_legendfillet",
                new Color(1f, 0.82f, 0.5f), 0.5f, Vector3.one,
                s => s.m_value = 0, config), sea: false);
        }

        /// <summary>
        /// Land dishes follow DishesOn and sea dishes also need SeaOn: with fishing and recipes on
        /// but the sea off, only Swordfish Steak is disabled.
        /// </summary>
        private static void ApplyDishes() {
            bool land = DishesOn;
            bool sea = DishesOn && Fishing.SeaOn;

            foreach (var recipe in DishLand) if (recipe != null) recipe.m_enabled = land;
            foreach (var recipe in DishSea) if (recipe != null) recipe.m_enabled = sea;
        }

        // ---- apply -------------------------------------------------------

        internal static void Apply() {
            // Land recipes follow Fishing.On and sea recipes Fishing.SeaOn, each set from its own
            // flag.
            bool land = Fishing.On;
            bool sea = Fishing.SeaOn;

            foreach (var recipe in LandRecipes) if (recipe != null) recipe.m_enabled = land;
            foreach (var recipe in SeaRecipes) if (recipe != null) recipe.m_enabled = sea;

            ApplyDishes();

            // The plaque follows the land setting.
            if (_plaque != null) _plaque.m_enabled = land;

            FishingRod.Apply();
        }

        // ---- making the fish look different ------------------------------

        internal static float ValueFactor(FishKind kind) {
            // Sell multiplier while rewards are on: 1.3 for Uncommon and Rare, 1.15 for Legendary,
            // 1 for other rarities or a null kind.
            if (kind == null || !Fishing.RewardsOn) return 1f;
            switch (kind.Rarity) {
                case FishRarity.Uncommon:
                case FishRarity.Rare: return 1.3f;
                case FishRarity.Legendary: return 1.15f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Rewrites the shared value of each new fish with a positive base value, so calling it
        /// with rewards off brings back the base: a Legendary worth 40 becomes 46, a Rare worth 20
        /// becomes 26.
        /// </summary>
        internal static void ApplyValues() {
            var odb = ObjectDB.instance;
            if (odb == null) return;

            foreach (var kind in FishingKinds.All) {
                if (kind.Vanilla || kind.Value <= 0) continue;
                var prefab = odb.GetItemPrefab(kind.Prefab);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) drop.m_itemData.m_shared.m_value = Mathf.RoundToInt(kind.Value * ValueFactor(kind));
            }
        }

        /// <summary>
        /// Multiplies each material color by a blend of white and tint, keeping alpha: tint (1,
        /// 0.82, 0.35) at share 0.6 blends to (1, 0.892, 0.61), so grey 0.5 becomes (0.5, 0.446,
        /// 0.305).
        /// </summary>
        internal static void Paint(GameObject target, Color tint, float share, bool shared) {
            // Skipped when headless, since there is nothing to draw.
            if (target == null || GUIManager.IsHeadless()) return;

            // Base pigment over the object's own tones, so the grain and the
            // light angle still read.
            Color color = Color.Lerp(Color.white, tint, Mathf.Clamp01(share));

            foreach (var renderer in target.GetComponentsInChildren<Renderer>(true)) {
                // Particle renderers keep their colors.
                if (renderer is ParticleSystemRenderer) continue;

                // With shared true each material is copied and set as the renderer's shared
                // materials, so the source prefab keeps its own; with false, Unity's materials
                // property already gives this renderer its own instances.
                var materials = shared ? renderer.sharedMaterials : renderer.materials;

                for (int i = 0; i < materials.Length; i++) {
                    var material = materials[i];
                    if (material == null) continue;

                    var copy = shared ? new Material(material) : material;
                    // Materials without a _Color property are left as they were.
                    if (copy.HasProperty("_Color")) {
                        var original = copy.color;
                        copy.color = new Color(original.r * color.r, original.g * color.g, original.b * color.b, original.a);
                    }
                    materials[i] = copy;
                }

                // The arrays Unity hands out are copies, so the changed array has to be assigned
                // back.
                if (shared) renderer.sharedMaterials = materials;
                else renderer.materials = materials;
            }
        }

        // ---- the active instance in the water ----------------------------

        internal static void Dress(GameObject fish, FishKind kind) {
            // Restyles one live fish in the water for its kind; vanilla kinds stay as they are.
            // FishLook.Keep is called before any change, and Undress later asks that component to
            // Restore; an exception is caught so fishing goes on.
            if (fish == null || kind == null || kind.Vanilla) return;

            try {
                FishLook.Keep(fish);
                Paint(fish, kind.Tint, kind.TintShare, shared: false);
                fish.transform.localScale = Vector3.Scale(fish.transform.localScale, kind.Scale);
            } catch { }
        }

        internal static void Undress(GameObject fish) {
            if (fish == null) return;
            try {
                var look = fish.GetComponent<FishLook>();
                if (look != null) look.Restore();
            } catch { }
        }

        // ---- the icons the game shows in the inventory -------------------

        internal static Sprite TintIcon(Sprite source, Color tint, float share, string name) {
            // Copies the sprite's region through a temporary render texture so its pixels can be
            // read even from a texture not marked readable, then tints them into a new sprite.
            if (source == null || source.texture == null || GUIManager.IsHeadless()) return null;

            var previous = RenderTexture.active;
            RenderTexture target = null;

            try {
                var tex = source.texture;
                var rect = source.textureRect;
                int w = Mathf.RoundToInt(rect.width);
                int h = Mathf.RoundToInt(rect.height);
                // A zero-sized region or any side over 512 pixels returns null, and Clone keeps
                // the original icon.
                if (w <= 0 || h <= 0 || w > 512 || h > 512) return null;

                target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Scale and offset are the region's size and position as fractions of the texture:
                // a 64x64 icon at (128, 0) in a 512x512 atlas blits with scale (0.125, 0.125) and
                // offset (0.25, 0).
                Graphics.Blit(tex, target,
                    new Vector2(rect.width / tex.width, rect.height / tex.height),
                    new Vector2(rect.x / tex.width, rect.y / tex.height));

                // ReadPixels copies from the active render texture, so the target must be active
                // first.
                RenderTexture.active = target;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);

                var pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++) {
                    var p = pixels[i];
                    // Brightness uses weights 0.3, 0.59 and 0.11, raised by 1.25; each channel
                    // moves toward brightness times tint by share. Pixel (0.4, 0.4, 0.4) gives
                    // 0.5, and crab tint (0.85, 0.3, 0.2) at 0.7 yields (0.4175, 0.225, 0.19).
                    float lum = Mathf.Clamp01((p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) * 1.25f);
                    pixels[i] = new Color(
                        Mathf.Lerp(p.r, lum * tint.r, share),
                        Mathf.Lerp(p.g, lum * tint.g, share),
                        Mathf.Lerp(p.b, lum * tint.b, share),
                        p.a);
                }
                copy.SetPixels(pixels);
                // Uploads without mipmaps and drops the CPU copy of the pixels.
                copy.Apply(false, true);
                copy.name = "MP_FishIcon_" + name;
                // HideAndDontSave keeps the texture and sprite out of the hierarchy, unsaved and
                // not unloaded as unused.
                copy.hideFlags = HideFlags.HideAndDontSave;

                // Centered pivot and the source's pixels per unit, so the icon sits like the
                // original.
                var sprite = Sprite.Create(copy, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                sprite.name = copy.name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            } catch (Exception e) {
                Plugin.Log.LogDebug($"Fishing: could not tint the icon for {name}: {e.Message}");
                return null;
            } finally {
                // Runs on every path, including the early null return, restoring the previously
                // active render texture and releasing the temporary one.
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
        }

        // ---- what a haul can turn up -------------------------------------

        internal static string SpecialPrefab(FishSpecial special) {
            // Chest maps to Coins; specials without a case here return null.
            switch (special) {
                case FishSpecial.Chest: return "Coins";
                case FishSpecial.Bottle: return Bottle;
                case FishSpecial.Seaweed: return Seaweed;
                case FishSpecial.Oyster: return Oyster;
                case FishSpecial.Pearl: return Pearl;
                default: return null;
            }
        }

        /// <summary>
        /// Gives the caught fish as a single item carrying its weight, length, catcher and day.
        /// </summary>
        internal static void GiveFish(Player owner, FishCatch made, Fish hooked) {
            var odb = ObjectDB.instance;
            var prefab = odb != null && made.Kind != null ? odb.GetItemPrefab(made.Kind.Prefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            // If a mod has removed a prefab, fall back to the one the fish spawns.
            if (drop == null) {
                // Without both an ItemDrop on the hooked fish and an ObjectDB entry matching its
                // prefab name, nothing is given.
                drop = hooked.GetComponent<ItemDrop>();
                prefab = drop != null ? ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(hooked.gameObject)) : null;
            }
            if (drop == null || prefab == null) return;

            // Cloned so the catch is a fresh item, not the prefab's own item data.
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;

            // Stars become quality, clamped to 1 up to max quality: 3 stars on a fish with max
            // quality 4 stay 3, 0 stars become 1, and with max quality 0 or 1 every catch is 1.
            data.m_quality = Mathf.Clamp(made.Stars, 1, Mathf.Max(1, data.m_shared.m_maxQuality));
            data.m_durability = data.GetMaxDurability();

            // Kept on the item so it still says how big it was and whose it was.
            data.m_customData[KgKey] = made.Kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // Weight keeps two decimals and length rounds to whole centimeters: 3.456 kg and 41.6
            // cm are stored as "3.46" and "42".
            data.m_customData[CmKey] = Mathf.RoundToInt(made.Cm).ToString(System.Globalization.CultureInfo.InvariantCulture);
            data.m_customData[ByKey] = owner.GetPlayerName();
            // Day 0 is stored when EnvMan is missing.
            data.m_customData[DayKey] = (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);

            Give(owner, data);
        }

        /// <summary>
        /// Adds to the inventory, or when that fails drops the stack one unit ahead of and above
        /// the player and shows the inventory-full message.
        /// </summary>
        internal static void Give(Player owner, ItemDrop.ItemData data) {
            if (owner == null || data == null) return;

            if (!owner.GetInventory().AddItem(data)) {
                ItemDrop.DropItem(data, data.m_stack, owner.transform.position + owner.transform.forward + Vector3.up, Quaternion.identity);
                owner.Message(MessageHud.MessageType.TopLeft, "$inventory_full");
            }
        }

        /// <summary>
        /// Clones the prefab's item data with the given stack; a null owner or prefab, a zero or
        /// negative amount, or a prefab without ItemDrop gives nothing.
        /// </summary>
        internal static void Give(Player owner, GameObject prefab, int amount) {
            if (owner == null || prefab == null || amount <= 0) return;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return;

            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = amount;
            Give(owner, data);
        }

        /// <summary>
        /// Without ObjectDB the prefab is null and nothing is given.
        /// </summary>
        internal static void Give(Player owner, string name, int amount) {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            Give(owner, prefab, amount);
        }

        /// <summary>
        /// Meadows 1 up to Mistlands 6, with Ocean sharing Swamp's 3; every other biome counts as
        /// 7.
        /// </summary>
        internal static int Tier(Heightmap.Biome biome) {
            switch (biome) {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Ocean: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                default: return 7;
            }
        }

        /// <summary>
        /// Chest loot is rolled, a bottle gets its own message, and any other special gives the
        /// prefab from SpecialPrefab with a message naming it.
        /// </summary>
        internal static void GiveSpecial(Player owner, FishSpecial special, FishPlace place) {
            switch (special) {
                case FishSpecial.Chest:
                    Chest(owner, place);
                    return;

                case FishSpecial.Bottle:
                    Give(owner, Bottle, 1);
                    owner.Message(MessageHud.MessageType.Center, Loc.T("fish_got_bottle"));
                    return;

                default:
                    Give(owner, SpecialPrefab(special), 1);
                    owner.Message(MessageHud.MessageType.Center, Loc.T("fish_got_item", FishingKinds.SpecialName(special)));
                    return;
            }
        }

        // A sunken chest: coins by the region's tier, and a chance at more.
        private static void Chest(Player owner, FishPlace place) {
            // Tier scales the coins and unlocks the necklace and scrap; the ocean biome doubles
            // the amber pearl and ruby chances.
            int tier = Tier(place.Biome);
            bool ocean = place.Biome == Heightmap.Biome.Ocean;
            var found = new List<string>();

            // Local helper: gives the item and records "amount name" for the message; an item
            // missing from ObjectDB or a zero amount is left out of both.
            void Add(string item, int amount) {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || amount <= 0) return;

                Give(owner, prefab, amount);
                found.Add(amount + " " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
            }

            // Coins are 15 to 45 times (1 + tier × 0.5): tier 1 gives 22.5 to 67.5, rounded, and
            // tier 7 gives 67.5 to 202.5.
            Add("Coins", Mathf.RoundToInt(UnityEngine.Random.Range(15f, 45f) * (1f + tier * 0.5f)));
            // The integer Range excludes its upper bound, so amber is 1 or 2 and scrap below is 3
            // to 6.
            if (UnityEngine.Random.value < 0.4f) Add("Amber", UnityEngine.Random.Range(1, 3));
            if (UnityEngine.Random.value < (ocean ? 0.4f : 0.2f)) Add("AmberPearl", 1);
            if (UnityEngine.Random.value < (ocean ? 0.2f : 0.1f)) Add("Ruby", 1);
            if (tier >= 4 && UnityEngine.Random.value < 0.25f) Add("SilverNecklace", 1);
            if (tier >= 5 && UnityEngine.Random.value < 0.5f) Add("BlackMetalScrap", UnityEngine.Random.Range(3, 7));
            // The pearl made here needs both the ocean biome and place.Sea true.
            if (ocean && place.Sea && UnityEngine.Random.value < 0.15f) Add(Pearl, 1);

            // The message lists what was found, joined by commas.
            owner.Message(MessageHud.MessageType.Center, Loc.T("fish_got_chest", string.Join(", ", found)));
        }

        /// <summary>
        /// Each item goes through Give, so whatever does not fit is dropped in front of the player.
        /// </summary>
        internal static void GiveKit(Player player) {
            Give(player, "FishingRod", 1);
            Give(player, "FishingBait", 50);
            Give(player, "MP_LegendLure", 10);
            Give(player, Net, 1);
            Give(player, Trawl, 1);
            Give(player, PotKit, 2);
            Give(player, Bottle, 1);
        }

        /// <summary>
        /// True when the name is the input of any row in Roasts, the brook trout or the raw cinder
        /// pie; null or empty is false.
        /// </summary>
        private static bool Roasted(string from) {
            if (string.IsNullOrEmpty(from)) return false;
            foreach (var roast in Roasts) if (roast[1] == from) return true;
            return false;
        }

        // ---- roasting ----------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void LinkRoasts(ZNetScene __instance) {
            // Postfix on ZNetScene.Awake: each station prefab whose name matches a row gains that
            // roast unless it already converts the input; the oven takes 50 seconds, the others
            // 25.
            try {
                var odb = ObjectDB.instance;
                foreach (var go in __instance.m_prefabs) {
                    var station = go != null ? go.GetComponent<CookingStation>() : null;
                    if (station == null || station.m_conversion == null) continue;

                    foreach (var roast in Roasts) {
                        if (go.name != roast[0]) continue;
                        if (station.m_conversion.Exists(c => c != null && c.m_from != null && c.m_from.name == roast[1])) continue;

                        // Both ends must resolve to items with an ItemDrop; a dish that was not
                        // made leaves its station without that roast.
                        var from = PrefabManager.Instance.GetPrefab(roast[1]) ?? odb?.GetItemPrefab(roast[1]);
                        var to = PrefabManager.Instance.GetPrefab(roast[2]) ?? odb?.GetItemPrefab(roast[2]);
                        var fromDrop = from != null ? from.GetComponent<ItemDrop>() : null;
                        var toDrop = to != null ? to.GetComponent<ItemDrop>() : null;
                        if (fromDrop == null || toDrop == null) continue;

                        float time = roast[0] == "piece_oven" ? 50f : 25f;
                        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = fromDrop, m_to = toDrop, m_cookTime = time });
                    }
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Fishing: the fish dishes could not join the cooking stations and the oven. {e.Message}");
            }
        }

        // ---- with the dishes off, the roasts are off too -----------------

        [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "IsItemAllowed", new[] { typeof(string) })]
        private static void RoastAllowed(string itemName, ref bool __result) {
            // Only narrows the result: an item already refused stays refused, and with dishes off
            // a roast input is refused too.
            if (!__result) return;
            if (DishesOn || !Roasted(itemName)) return;
            __result = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
        private static void RoastFind(CookingStation __instance, Inventory inventory, ref ItemDrop.ItemData __result) {
            // With dishes off, a roast input the station picked is replaced by the first other
            // input in the station's conversions found in the inventory, or by null if there is
            // none.
            if (__result == null) return;
            if (DishesOn) return;
            if (__result.m_dropPrefab == null || !Roasted(__result.m_dropPrefab.name) || inventory == null) return;

            __result = null;
            // Look through the station's own table, so the other items can
            // still be cooked.
            foreach (var conversion in __instance.m_conversion) {
                if (conversion == null || conversion.m_from == null || Roasted(conversion.m_from.name)) continue;
                // Looks up by shared name at any quality, since -1 matches every quality.
                var left = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name, -1, false);
                if (left != null) { __result = left; return; }
            }
        }

        // ---- using the fishing things ------------------------------------

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool UseFishingThing(Humanoid __instance, ItemDrop.ItemData item) {
            // Prefix on Humanoid.UseItem for the local player only: returning false skips the
            // game's own handling so the net, trawl, pot kit and bottle act as fishing tools; any
            // other item, or fishing off, passes through.
            if (!Fishing.On || item == null || item.m_dropPrefab == null) return true;
            if (__instance == null || __instance != Player.m_localPlayer) return true;

            // The cast holds because __instance was just matched against the local player.
            var player = (Player)__instance;
            switch (item.m_dropPrefab.name) {
                case Net:
                    // Net size 1 for the net, 2 for the trawl below.
                    FishingBoats.FitNet(player, item, 1);
                    return false;

                case Trawl:
                    FishingBoats.FitNet(player, item, 2);
                    return false;

                case PotKit:
                    FishingBoats.DropPot(player, item);
                    return false;

                case Bottle:
                    ReadBottle(player, item);
                    return false;
            }
            return true;
        }

        // ---- a letter ----------------------------------------------------

        private static void ReadBottle(Player player, ItemDrop.ItemData item) {
            // Nothing happens without Game.instance; with the sea off the bottle stays and only a
            // message shows.
            if (Game.instance == null) return;

            if (!Fishing.SeaOn) {
                player.Message(MessageHud.MessageType.Center, Loc.T("fish_sea_off"));
                return;
            }

            var wrecks = new List<string>(Wrecks);
            // The integer Range excludes its upper bound, so each of the four wrecks is equally
            // likely.
            var where = wrecks[UnityEngine.Random.Range(0, wrecks.Count)];

            // The bottle is removed before the map search, so it is spent whether or not a wreck
            // is pinned.
            player.GetInventory().RemoveOneItem(item);

            // Pins the closest location of the chosen name with the localized wreck label, pin
            // type 3.
            Game.instance.DiscoverClosestLocation(where, player.transform.position,
                Loc.T("fish_pin_wreck"), 3, true, false);

            player.Message(MessageHud.MessageType.Center, Loc.T("fish_bottle_read"));
        }

        // ---- the tooltip -------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipShowsSize(ItemDrop.ItemData item, ref string __result) {
            // Postfix on the six-argument GetTooltip overload: only items with a stored weight get
            // the size line.
            if (!Fishing.On || item == null || __result == null) return;

            // Items without the weight key, such as ordinary fish, keep their tooltip unchanged.
            if (item.m_customData == null || !item.m_customData.TryGetValue(KgKey, out var kg)) return;

            item.m_customData.TryGetValue(CmKey, out var cm);
            item.m_customData.TryGetValue(ByKey, out var by);

            // A missing length shows as "?", and the catcher line appears only when a name was
            // stored.
            __result += "\n" + Loc.T("fish_tip_size", kg, cm ?? "?");
            if (!string.IsNullOrEmpty(by)) __result += "\n" + Loc.T("fish_tip_by", by);
        }
    }
    }
