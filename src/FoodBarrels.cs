using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Barrels that only take one kind of thing: one for food, one for seeds, one for meat,
    /// one for mead bases and one for drinks.
    /// </summary>
    /// <remarks>
    /// The restriction is on the inventory and not on the barrel's panel, because every
    /// way an item gets into a container - a drag, a split stack, a pull from another chest,
    /// shift-click - goes through InventoryGrid.DropItem and Inventory.AddItem.
    /// </remarks>
    [HarmonyPatch]
    internal static class FoodBarrels
    {
        internal enum Kind { None, Food, Seed, Meat, MeadBase, Mead }

        /// <summary>Prefab names of the barrels.</summary>
        internal const string FoodName = "MP_FoodBarrel";
        internal const string SeedName = "MP_SeedBarrel";
        internal const string MeatName = "MP_MeatBarrel";
        internal const string MeadBaseName = "MP_MeadBaseBarrel";
        internal const string MeadName = "MP_MeadBarrel";

        /// <summary>The real piece the barrels are cloned from.</summary>
        private const string BaseBarrel = "piece_chest_barrel";

        internal static Synced<bool> Enabled;
        internal static Synced<bool> MeadsEnabled;

        private static readonly List<Piece> Pieces = new List<Piece>();
        private static readonly List<Piece> MeadPieces = new List<Piece>();
        private static readonly HashSet<string> MeadBases = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Brewed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each barrel's inventory is tied to its kind here, so a check made on a bare Inventory
        /// can find the barrel without a component lookup. An inventory with no entry is not
        /// guarded at all.
        /// </summary>
        private static readonly Dictionary<Inventory, Kind> ByInventory = new Dictionary<Inventory, Kind>();
        private static readonly HashSet<string> Seeds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Crops = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Meats = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Prepared = new HashSet<string>(StringComparer.Ordinal);

        private static readonly HashSet<string> WildPrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            "Thistle", "Dandelion", "Mushroom", "MushroomYellow", "MushroomBlue",
            "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff", "MushroomBzerker",
            "Fiddleheadfern", "RoyalJelly", "Vineberry", "Honey", "BarleyFlour", "Sap", "Egg",
            "Blueberries", "Raspberry", "Cloudberry", "Carrot", "Turnip", "Onion", "Barley",
            "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "Acorn", "BeechSeeds",
            "BirchSeeds", "PineCone", "FirCone", "AncientSeed", "VoltureEgg", "Bukeperries",
        };
        private static readonly HashSet<string> Wild = new HashSet<string>(StringComparer.Ordinal);

        private static bool _hooked, _registered;
        private static int _mappedScene;
        private static bool _mappedWild;

        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool MeadsOn => MeadsEnabled != null && MeadsEnabled.Value;

        internal static void Init()
        {
            if (_hooked) return;
            _hooked = true;

            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += Apply;
            ConfigSync.Changed += Apply;
        }

        internal static void Apply()
        {
            // The barrels from Pieces are also turned off while the step-aside check names
            // something for food_barrels, even when they are enabled in config.
            bool allowed = On && StepAside.AsideMod("food_barrels") == null;
            foreach (Piece piece in Pieces)
                if (piece != null) piece.m_enabled = allowed;

            bool on = MeadsOn;
            foreach (Piece piece in MeadPieces)
                if (piece != null) piece.m_enabled = on;
        }

        // ------------------------------------------------------------- ownership

        internal static Kind KindOf(Container container)
        {
            if (container == null) return Kind.None;

            Inventory inv = container.GetInventory();
            // The map is tried first. The FoodBarrel component covers a container whose Awake
            // postfix has not run yet.
            if (inv != null && ByInventory.TryGetValue(inv, out Kind kind)) return kind;

            FoodBarrel fb = container.GetComponent<FoodBarrel>();
            if (fb != null) return fb.m_kind;

            return Kind.None;
        }

        /// <summary>
        /// Whether this inventory belongs to a barrel, and which kind. Stays false while the
        /// item drawers are loading an inventory.
        /// </summary>
        internal static bool Guarded(Inventory inventory, out Kind kind)
        {
            kind = Kind.None;
            // Returns early while no barrel has woken, so every add to every other inventory costs
            // only this count check.
            if (inventory == null || ByInventory.Count == 0) return false;
            // While the item drawers are filling an inventory, that inventory is let through so
            // its own contents are never refused.
            if (inventory == ItemDrawers.Loading) return false;
            return ByInventory.TryGetValue(inventory, out kind) && kind != Kind.None;
        }

        internal static void Know(Container container, Kind kind)
        {
            Inventory inv = container != null ? container.GetInventory() : null;
            // A None kind is never stored, so Guarded never has to tell "known as None" apart from
            // "unknown".
            if (inv != null && kind != Kind.None) ByInventory[inv] = kind;
        }

        internal static void Forget(Container container)
        {
            Inventory inv = container != null ? container.GetInventory() : null;
            if (inv != null) ByInventory.Remove(inv);
        }

        internal static bool Accepts(Kind kind, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            switch (kind)
            {
                case Kind.Seed: return IsSeed(item);
                case Kind.Meat: return IsMeat(item);
                case Kind.Food: return IsProduce(item);
                case Kind.MeadBase: return IsMeadBase(item);
                case Kind.Mead: return IsMead(item);
                // None, or any kind not listed, takes everything, so an unmarked container keeps
                // behaving as it normally would.
                default: return true;
            }
        }

        internal static bool Refuses(Inventory inventory, ItemDrop.ItemData item)
            => Guarded(inventory, out Kind kind) && !Accepts(kind, item);

        // -------------------------------------------------------- classification

        internal static bool IsSeed(ItemDrop.ItemData item)
        {
            Map();
            string name = item?.m_shared?.m_name;
            return name != null && Seeds.Contains(name);
        }

        internal static bool IsMeat(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Every fish counts as meat, even one that no cooking station uses.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish) return true;

            Map();
            string name = item.m_shared.m_name;
            // Meats only holds what a cooking station that is not an oven takes in. Raw items
            // baked in an oven go into Prepared instead.
            return Meats.Contains(name);
        }

        internal static bool IsMeadBase(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name;
            if (name == null) return false;
            Map();
            return MeadBases.Contains(name);
        }

        internal static bool IsMead(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null) return false;

            // A mead base belongs in its own barrel, not with the drinks.
            if (IsMeadBase(item)) return false;

            // What a fermenter hands back is a drink.
            string name = shared.m_name;
            if (Brewed.Contains(name)) return true;

            // And anything else that is clearly a drink: a stackable consumable with an
            // effect that is not food.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && shared.m_consumeStatusEffect != null && !IsFood(item)
                && shared.m_maxStackSize > 1)
                return true;

            return false;
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            // A consumable with no health, stamina or eitr value is not food. That is how a drink
            // passes the !IsFood test in IsMead.
            return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        }

        /// <summary>Anything that grows, is caught or is prepared - and not a tool or a trinket.</summary>
        internal static bool IsProduce(ItemDrop.ItemData item)
        {
            // Anything that does not stack is refused first, whatever its name, so no tool or
            // piece of equipment passes even when its name sits in one of the sets.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize <= 1) return false;
            if (IsFood(item) || IsSeed(item) || IsMeat(item)) return true;

            Map();
            string name = item.m_shared.m_name;
            return Crops.Contains(name)
                || Prepared.Contains(name)
                || Wild.Contains(name);
        }

        /// <summary>Which of the barrels, if any, an item belongs in.</summary>
        internal static Kind BestFor(ItemDrop.ItemData item)
        {
            // The order matters: seeds and meat also pass IsProduce, so they are checked first to
            // get their own barrel.
            if (IsSeed(item)) return Kind.Seed;
            if (IsMeat(item)) return Kind.Meat;
            if (IsProduce(item)) return Kind.Food;
            if (IsMeadBase(item)) return Kind.MeadBase;
            if (IsMead(item)) return Kind.Mead;
            return Kind.None;
        }

        /// <summary>
        /// Fills the name sets in from the game itself, now that the data is there to be read.
        /// The scene's prefabs are read again only when the scene changes.
        /// </summary>
        private static void Map()
        {
            // ObjectDB is read once, and only after it holds items. A call made before that simply
            // tries again later.
            if (!_mappedWild && ObjectDB.instance != null && ObjectDB.instance.m_items != null
                && ObjectDB.instance.m_items.Count > 0)
            {
                _mappedWild = true;
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                    if (prefab != null && WildPrefabs.Contains(prefab.name))
                    {
                        string name = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                        if (!string.IsNullOrEmpty(name)) Wild.Add(name);
                    }
            }

            ZNetScene scene = ZNetScene.instance;
            // The instance id changes whenever a new scene is loaded, so the prefabs are read
            // again only then. The sets only grow, so names found in an earlier scene are kept.
            if (scene == null || scene.m_prefabs == null || scene.GetInstanceID() == _mappedScene) return;

            // The id is recorded before the read. A read that throws is therefore not tried again
            // in the same scene, and the sets stay as far as they got.
            _mappedScene = scene.GetInstanceID();
            try
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;

                    Plant plant = prefab.GetComponent<Plant>();
                    if (plant != null)
                    {
                        // A plant's build cost is what gets planted, so every resource it needs is
                        // treated as a seed.
                        Piece piece = prefab.GetComponent<Piece>();
                        if (piece?.m_resources != null)
                            foreach (Piece.Requirement r in piece.m_resources)
                            {
                                string name = r?.m_resItem?.m_itemData?.m_shared?.m_name;
                                if (!string.IsNullOrEmpty(name)) Seeds.Add(name);
                            }

                        if (plant.m_grownPrefabs != null)
                            foreach (GameObject grown in plant.m_grownPrefabs)
                            {
                                Pickable pick = grown != null ? grown.GetComponent<Pickable>() : null;
                                string name = pick != null && pick.m_itemPrefab != null
                                    ? pick.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                                if (!string.IsNullOrEmpty(name)) Crops.Add(name);
                            }
                    }

                    Fermenter fermenter = prefab.GetComponent<Fermenter>();
                    if (fermenter?.m_conversion != null)
                        foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                        {
                            string from = conversion?.m_from?.m_itemData?.m_shared?.m_name;
                            string to = conversion?.m_to?.m_itemData?.m_shared?.m_name;
                            if (!string.IsNullOrEmpty(from)) MeadBases.Add(from);
                            if (!string.IsNullOrEmpty(to)) Brewed.Add(to);
                        }

                    CookingStation station = prefab.GetComponent<CookingStation>();
                    if (station?.m_conversion != null)
                    {
                        // A cooking station is called an oven by whether its prefab name holds
                        // "oven", in any case.
                        bool isOven = prefab.name.IndexOf("oven", StringComparison.OrdinalIgnoreCase) >= 0;
                        foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                        {
                            string from = conversion?.m_from?.m_itemData?.m_shared?.m_name;
                            // For example, a raw item that an oven bakes goes into Prepared, while
                            // one that a spit cooks goes into Meats.
                            if (!string.IsNullOrEmpty(from)) (isOven ? Prepared : Meats).Add(from);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Food barrels could not read every plant and cooking station, " +
                                      "so a few foods may be refused. " + ex.Message);
            }
        }

        // ------------------------------------------------------------ registering

        private static void Register()
        {
            // OnVanillaPrefabsAvailable can fire more than once, and a second Build would clone
            // the prefabs again.
            if (_registered) return;
            _registered = true;

            try
            {
                // Each barrel gets its own tint, so they can be told apart.
                Build(FoodName, Kind.Food, "stor_barrel_food_name", "stor_barrel_food_desc",
                      new Color(1.00f, 0.90f, 0.72f), "Resin", 4, Pieces);
                Build(SeedName, Kind.Seed, "stor_barrel_seed_name", "stor_barrel_seed_desc",
                      new Color(0.82f, 1.00f, 0.76f), "Resin", 2, Pieces);
                Build(MeatName, Kind.Meat, "stor_barrel_meat_name", "stor_barrel_meat_desc",
                      new Color(1.00f, 0.78f, 0.74f), "Coal", 4, Pieces);
                Build(MeadBaseName, Kind.MeadBase, "stor_barrel_meadbase_name", "stor_barrel_meadbase_desc",
                      new Color(0.86f, 0.80f, 1.00f), "Resin", 4, MeadPieces);
                Build(MeadName, Kind.Mead, "stor_barrel_mead_name", "stor_barrel_mead_desc",
                      new Color(0.76f, 0.86f, 1.00f), "Resin", 4, MeadPieces);
            }
            catch (Exception ex)
            {
                // One failure stops the rest, so the barrels after it are not made either. Those
                // already added stay.
                Plugin.Log.LogWarning("Could not make the food barrels, so they will be unavailable. " + ex);
            }
        }

        /// <summary>
        /// Clones the base barrel, tints it, measures it and puts a lid on its top, then
        /// registers it as a hammer piece.
        /// </summary>
        private static void Build(string name, Kind kind, string nameKey, string descKey,
                                  Color tint, string extra, int extraAmount, List<Piece> into)
        {
            if (PrefabManager.Instance.GetPrefab(BaseBarrel) == null)
            {
                Plugin.Log.LogWarning("Could not find '" + BaseBarrel + "', so the " + name + " will be unavailable.");
                return;
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, BaseBarrel);
            Container container = go != null ? go.GetComponent<Container>() : null;
            if (container == null || go.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("'" + BaseBarrel + "' is not a chest piece, so the " + name + " will be unavailable.");
                // The clone is removed, so nothing is left half-made under the barrel's name.
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
                return;
            }

            // The container's name and the piece's name use the same token, so the hover text and
            // the build menu match.
            container.m_name = Loc.Token(nameKey);

            // The barrel starts empty.
            container.m_defaultItems = new DropTable();

            Tint(go, tint);

            Bounds box = Measure(go);
            Lid(go, box);

            go.AddComponent<FoodBarrel>().m_kind = kind;

            CustomPiece piece = new CustomPiece(go, fixReference: false, new PieceConfig
            {
                Name = Loc.Token(nameKey),
                Description = Loc.Token(descKey),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 8, Recover = true },
                    new RequirementConfig { Item = extra, Amount = extraAmount, Recover = true },
                },
            });

            if (PieceManager.Instance.AddPiece(piece))
            {
                into.Add(piece.Piece);
                // Apply runs for each new piece, so it picks up the current config and any
                // step-aside right away.
                Apply();

                Plugin.Log.LogInfo("Registered the " + name + ". Its size follows Barrel size, " +
                                   "and its lid shows what it holds most of and how full it is.");
            }
        }

        /// <summary>
        /// A shared material is cloned before it is touched, because it is a prefab's and
        /// would dye every other barrel.
        /// </summary>
        private static void Tint(GameObject prefab, Color tint)
        {
            // Each source material is cloned only once per barrel, so renderers that share a
            // material also share its clone.
            Dictionary<Material, Material> cloned = new Dictionary<Material, Material>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                // Particles are left alone.
                if (renderer is ParticleSystemRenderer) continue;

                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;

                    if (!material.HasProperty("_Color"))
                        continue;

                    if (!cloned.TryGetValue(material, out Material own))
                    {
                        own = new Material(material);
                        own.name = material.name + "_" + prefab.name;
                        // The tint multiplies the base colour channel by channel. For example, a
                        // white material tinted (1.00, 0.78, 0.74) ends up that exact colour.
                        own.color = material.color * tint;
                        cloned[material] = own;
                    }

                    materials[i] = own;
                    changed = true;
                }

                // Assigning sharedMaterials happens only when a slot was actually swapped, so
                // renderers with no _Color material are left as they are.
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// The bounding box of the piece's meshes in the barrel's own space, from the eight
        /// corners of each mesh's bounds. Falls back to a default box when there is no mesh.
        /// </summary>
        private static Bounds Measure(GameObject prefab)
        {
            bool seen = false;
            // This is the box used when no mesh is found: 0.8 wide and deep and 1 tall, resting on
            // the origin.
            Bounds box = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 0.8f));
            Transform up = prefab.transform;

            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null) continue;

                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;

                // Lower detail levels are skipped, so only the main mesh is measured.
                string which = filter.gameObject.name.ToLowerInvariant();
                // A name with "lod" in it but not "lod0" is a lower level of detail. Names with no
                // "lod" at all are measured.
                if (which.Contains("lod") && !which.Contains("lod0")) continue;

                Bounds own = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 offset = Vector3.Scale(own.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    // Each corner is taken into world space and then into the barrel's space, so
                    // child transforms and rotations are taken into account.
                    Vector3 point = up.InverseTransformPoint(filter.transform.TransformPoint(own.center + offset));
                    // The first point replaces the default box, so the default never widens the
                    // measured box.
                    if (!seen) { box = new Bounds(point, Vector3.zero); seen = true; }
                    else box.Encapsulate(point);
                }
            }

            return box;
        }

        /// <summary>
        /// The lid laid flat on the barrel's top, sized from the box and clamped, with a board,
        /// an icon, a fill bar and a count. It starts hidden.
        /// </summary>
        private static void Lid(GameObject prefab, Bounds box)
        {
            // The lid is 70% of the narrower side, held between 0.25 and 1.2. For example, a
            // footprint of 0.8 by 0.8 gives 0.56.
            float side = Mathf.Clamp(Mathf.Min(box.size.x, box.size.z) * 0.7f, 0.25f, 1.2f);

            GameObject root = new GameObject("MP_Lid", typeof(RectTransform))
            {
                layer = prefab.layer,
            };
            root.transform.SetParent(prefab.transform, false);
            // The lid is raised 0.02 above the top so it does not flicker against the barrel's
            // surface.
            root.transform.localPosition = new Vector3(box.center.x, box.max.y + 0.02f, box.center.z);
            root.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The canvas is 100 units square, so this scale makes the lid exactly `side` wide in
            // the barrel's space.
            root.transform.localScale = Vector3.one * (side / 100f);

            Canvas canvas = root.AddComponent<Canvas>();
            // World-space, so the lid lies on the barrel rather than on the screen.
            canvas.renderMode = RenderMode.WorldSpace;
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(100f, 100f);

            // A dark board under the icon, the bar and the count.
            Part(root, "board", new Vector2(92f, 92f), Vector2.zero,
                new Color(0.10f, 0.08f, 0.06f, 0.85f), new Vector2(0.5f, 0.5f));

            Image image = Part(root, "icon", new Vector2(58f, 58f), new Vector2(0f, 10f),
                Color.white, new Vector2(0.5f, 0.5f));
            image.preserveAspect = true;

            // A bar along the bottom. The fill is pinned to the left edge, so it can be
            // scaled to how full the barrel is.
            Part(root, "barback", new Vector2(76f, 8f), new Vector2(0f, -32f),
                new Color(0f, 0f, 0f, 0.8f), new Vector2(0.5f, 0.5f));
            // The pivot sits at the left edge, at -38, half of 76. Scaling x from 0 to 1 therefore
            // fills the bar from the left.
            Part(root, "bar", new Vector2(76f, 8f), new Vector2(-38f, -32f),
                new Color(0.93f, 0.72f, 0.25f, 1f), new Vector2(0f, 0.5f));

            GameObject countGo = new GameObject("count", typeof(RectTransform)) { layer = prefab.layer };
            countGo.transform.SetParent(root.transform, false);
            RectTransform rect = countGo.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(84f, 18f);
            rect.anchoredPosition = new Vector2(0f, -20f);

            TextMeshProUGUI text = countGo.AddComponent<TextMeshProUGUI>();

            // The font is borrowed from the game's own sign, so no font asset is needed.
            TextMeshProUGUI borrowed = PrefabManager.Instance.GetPrefab("sign")
                ?.GetComponent<Sign>()?.m_textWidget;
            if (borrowed != null)
            {
                text.font = borrowed.font;
                text.fontSharedMaterial = borrowed.fontSharedMaterial;
            }
            text.fontSize = 13f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            text.text = "";

            // The lid is saved hidden in the prefab, so each placed barrel starts with it hidden.
            root.SetActive(false);
        }

        /// <summary>One untextured rect to build the lid out of, kept raycast-free.</summary>
        private static Image Part(GameObject root, string name, Vector2 size, Vector2 at, Color tint, Vector2 pivot)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = root.layer };
            go.transform.SetParent(root.transform, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.pivot = pivot;
            r.sizeDelta = size;
            r.anchoredPosition = at;

            Image image = go.AddComponent<Image>();
            image.color = tint;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>The localized name of an item, or its token when there is no localization yet.</summary>
        private static string Plain(ItemDrop.ItemData item)
        {
            // Before localization exists, the raw token is shown instead of nothing.
            if (Localization.instance == null) return item.m_shared.m_name;
            return Localization.instance.Localize(item.m_shared.m_name);
        }

        // ------------------------------------------------- the restriction itself

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "CanAddItem",
            typeof(ItemDrop.ItemData), typeof(int))]
        private static bool BarrelCanAdd(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Each prefix returns true to let the game's method run, or sets the result to false
            // and skips it so the item stays where it was.
            if (!Refuses(__instance, item)) return true;
            __result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem",
            typeof(ItemDrop.ItemData))]
        private static bool BarrelAdd(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Refuses(__instance, item)) return true;
            __result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem",
            typeof(ItemDrop.ItemData), typeof(Vector2i))]
        private static bool BarrelAddAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Refuses(__instance, item)) return true;
            __result = false;
            return false;
        }

        /// <summary>Stack-level add, which is what a split or a half-click actually calls.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem",
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        private static bool BarrelAddInto(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Refuses(__instance, item)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// A drag onto a grid does not go through AddItem, so the drop itself is refused when
        /// the item does not belong in the barrel or drawer it is dropped on.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static bool NothingLostOnASwap(InventoryGrid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Inventory inv = __instance != null ? __instance.GetInventory() : null;
            // With no item or no inventory there is nothing to judge, so the game's own drop runs.
            if (item?.m_shared == null || inv == null) return true;

            bool refused = Refuses(inv, item);
            // Drawers are only asked when no barrel has refused, so a refusal is decided once.
            if (!refused && ItemDrawers.Guarded(inv, out Container container) &&
                ItemDrawers.Refuses(container, item)) refused = true;

            if (!refused) return true;

            // Only a barrel says why it refused.
            if (Guarded(inv, out Kind kind))
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Loc.T("stor_barrel_refuses", Plain(item)));

            // Refusing here, before any swap happens, keeps the dragged item on the cursor instead
            // of losing it.
            __result = false;
            return false;
        }

        /// <summary>Ties a barrel's inventory to its kind once its container is awake.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
        private static void KnowTheBarrel(Container __instance)
        {
            FoodBarrel marker = __instance != null ? __instance.GetComponent<FoodBarrel>() : null;
            // Only containers that carry the FoodBarrel marker are recorded, so no other container
            // is ever restricted.
            if (marker != null) Know(__instance, marker.m_kind);
        }
    }
}
