using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Trader recipes. The three Traders carry goods that cannot be crafted: Haldor's barrel hoops,
    // the Bog Witch's spices and Hildir's clothes. With the option on, each of those goods becomes
    // a recipe that is taught by buying it. Until then the recipe stays hidden and cannot be learned
    // any other way. Hildir's clothes are made at a loom, a copy of the forge extension dressed as a
    // spinning wheel that extends the Artisan table.
    [HarmonyPatch]
    internal static class VendorUnlocks
    {
        internal enum Group { Spices, Loom, Hoops }

        internal static Synced<bool> Spices;
        internal static Synced<bool> Loom;
        internal static Synced<bool> Hoops;

        /// <summary>
        /// This is the custom data key that holds the bought prefab names.
        /// </summary>
        internal const string BoughtKey = "MP_TraderBought";
        internal const string LoomPrefab = "MP_HildirLoom";
        private const string Cauldron = "piece_cauldron";
        private const string Artisan = "piece_artisanstation";
        private const string LoomBase = "piece_workbench_ext1";
        private const string LoomLook = "piece_spinningwheel";
        private const string HildirTrader = "Hildir";

        // One spice for each land, in the Bog Witch's order. Each costs ingredients from its land.
        private static readonly string[] SpiceLands =
            { "forests", "oceans", "mountains", "plains", "mistlands", "ashlands", "deepnorth" };
        /// <summary>
        /// Costs use "Name:amount" pairs separated by commas, and are parsed by Cost.
        /// </summary>
        private static readonly Dictionary<string, string> SpiceCost = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "forests", "Thistle:2,Blueberries:3,MushroomYellow:1" },
            { "oceans", "Chitin:3,SerpentScale:1" },
            { "mountains", "Onion:3,FreezeGland:1" },
            { "plains", "Barley:4,Cloudberry:3" },
            { "mistlands", "MushroomJotunPuffs:2,MushroomMagecap:2" },
            { "ashlands", "Vineberry:3,MushroomSmokePuff:2,Fiddleheadfern:1" },
            { "deepnorth", "FreezeGland:2,Onion:2,Crystal:1" },
        };

        private sealed class Unlock
        {
            internal Group Group;
            internal string Item;
            internal Recipe Recipe;
        }
        /// <summary>
        /// These maps link each item name and each recipe to its unlock. They are filled together
        /// in Add.
        /// </summary>
        private static readonly Dictionary<string, Unlock> ByItem = new Dictionary<string, Unlock>(StringComparer.Ordinal);
        private static readonly Dictionary<Recipe, Unlock> ByRecipe = new Dictionary<Recipe, Unlock>();
        /// <summary>
        /// This holds the bought set for the player in _readFor only.
        /// </summary>
        private static readonly HashSet<string> Bought = new HashSet<string>(StringComparer.Ordinal);

        private static Piece _loom;
        /// <summary>
        /// This is set before setup runs, so a setup that fails part way is not retried.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// A Synced option that is not yet set counts as off.
        /// </summary>
        internal static bool On(Group group)
        {
            switch (group)
            {
                case Group.Loom: return Loom != null && Loom.Value;
                case Group.Spices: return Spices != null && Spices.Value;
                // Every group that is not Loom or Spices falls here, which is Hoops.
                default: return Hoops != null && Hoops.Value;
            }
        }

        internal static void Register()
        {
            // The guard also stops the event handlers below from being subscribed twice.
            if (_registered) return;
            _registered = true;
            // A failure part way through still leads to the handlers being subscribed and Apply
            // running, so whatever was registered still works.
            try
            {
                RegisterSpices();
                RegisterHoops();
                // Hildir's clothes are recipes the loom crafts; the loom is the other half.
                if (MakeLoom()) RegisterClothes();
            }
            catch (Exception ex)
            {
                // Only the message is logged; recipes added before the failure stay in place.
                Plugin.Log.LogWarning("Trader recipes could not finish setting up, so some may be missing. Everything else is unaffected. " + ex.Message);
            }
            // The name lookup cache is only needed while registering, so it is dropped here and
            // rebuilt if FindItem runs again.
            _byToken = null;
            ConfigSync.Changed += Apply;
            // Re-apply whenever Jotunn registers items or pieces, and once right away.
            ItemManager.OnItemsRegistered += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
            Plugin.Detail("Trader recipes are ready: " + ByItem.Count + " recipes wait for a purchase from Haldor, Hildir or the Bog Witch.");
        }

        // The registered prefab by name when its item carries the expected token; otherwise the
        // first root prefab whose item carries that token.
        private static ItemDrop FindItem(string name, string token)
        {
            var direct = PrefabManager.Instance.GetPrefab(name);
            var own = direct != null ? direct.GetComponent<ItemDrop>() : null;
            if (own != null && own.m_itemData?.m_shared != null && string.Equals(own.m_itemData.m_shared.m_name, token, StringComparison.OrdinalIgnoreCase))
                return own;
            // The scan of every loaded ItemDrop is costly, so it runs once and every later token
            // lookup reuses the result.
            if (_byToken == null)
            {
                _byToken = new Dictionary<string, ItemDrop>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in Resources.FindObjectsOfTypeAll<ItemDrop>())
                    if (item != null)
                    {
                        string shared = item.m_itemData?.m_shared?.m_name;
                        // Only a root object that is itself the registered prefab of that name
                        // counts, so scene instances and child copies are skipped. When several
                        // prefabs share a token, the first one found wins.
                        if (!string.IsNullOrEmpty(shared) && item.gameObject.transform.parent == null && !_byToken.ContainsKey(shared) && PrefabManager.Instance.GetPrefab(item.gameObject.name) == item.gameObject)
                            _byToken[shared] = item;
                    }
            }
            return _byToken.TryGetValue(token, out var found) ? found : null;
        }
        private static Dictionary<string, ItemDrop> _byToken;

        // "Name:amount,..." resolved against prefabs that exist in this game build.
        // Null when the list names a missing prefab or nothing at all.
        private static RequirementConfig[] Cost(string text)
        {
            var list = new List<RequirementConfig>();
            foreach (var raw in text.Split(','))
            {
                var part = raw.Split(':');
                if (part.Length == 2 && int.TryParse(part[1], out var amount))
                {
                    // One missing ingredient drops the whole cost and so the whole recipe. Parts
                    // that are not "Name:number" are skipped, so "Iron:x,FineWood:1" gives only
                    // FineWood:1.
                    if (PrefabManager.Instance.GetPrefab(part[0]) == null) return null;
                    list.Add(new RequirementConfig(part[0], amount, 0, true));
                }
            }
            // An empty text, or one where no part parses, gives null rather than an empty array,
            // and Add treats that as no recipe.
            return list.Count > 0 ? list.ToArray() : null;
        }

        private static void Add(Group group, ItemDrop item, string station, int level, RequirementConfig[] cost)
        {
            // An item is registered only once, and the first group to add it keeps it. A null item
            // or a null cost adds nothing.
            if (item == null || cost == null || ByItem.ContainsKey(item.gameObject.name)) return;
            var recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_MP_Trader_" + item.gameObject.name,
                Item = item.gameObject.name,
                Amount = 1,
                CraftingStation = station,
                MinStationLevel = level,
                Requirements = cost
            });
            if (!ItemManager.Instance.AddRecipe(recipe) || recipe.Recipe == null)
            {
                Plugin.Log.LogWarning("Trader recipes could not add a recipe for " + item.gameObject.name + ".");
                return;
            }
            var unlock = new Unlock { Group = group, Item = item.gameObject.name, Recipe = recipe.Recipe };
            ByItem[unlock.Item] = unlock;
            ByRecipe[unlock.Recipe] = unlock;
        }

        private static void RegisterSpices()
        {
            List<string> missing = new List<string>();
            foreach (var land in SpiceLands)
            {
                // The land names the prefab and the token. For example, "forests" looks for
                // "SpiceForests" with "$item_spiceforests".
                var spice = FindItem("Spice" + char.ToUpperInvariant(land[0]) + land.Substring(1), "$item_spice" + land);
                var cost = spice != null && SpiceCost.TryGetValue(land, out var text) ? Cost(text) : null;
                // If the game does not carry the spice or its ingredients, that land's spice is left out.
                if (spice == null || cost == null) { missing.Add(land); continue; }
                Add(Group.Spices, spice, Cauldron, 1, cost);
            }
            if (missing.Count > 0)
                Plugin.Detail("Bog Witch spice recipes left out the spices of " + string.Join(", ", missing) + ", which this game does not have or cannot make.");
        }

        // Haldor's barrel hoops, made at the forge.
        private static void RegisterHoops()
        {
            var barrel = FindItem("BarrelRings", "$item_barrelrings");
            if (barrel == null)
            {
                Plugin.Log.LogWarning("Haldor's barrel hoop recipe could not find the barrel hoops, so it is left out.");
                return;
            }
            Add(Group.Hoops, barrel, "forge", 1, Cost("Iron:1,FineWood:1"));
        }

        // Every helmet, chest, legs and shoulder piece Hildir sells, woven at the loom
        // (Artisan table level 2) with a cost by its kind.
        private static void RegisterClothes()
        {
            var prefab = PrefabManager.Instance.GetPrefab(HildirTrader);
            var trader = prefab != null ? prefab.GetComponent<Trader>() : null;
            if (trader == null || trader.m_items == null)
            {
                Plugin.Log.LogWarning("Hildir's loom could not find Hildir's goods, so her clothes stay for sale only.");
                return;
            }
            int added = 0;
            foreach (var good in trader.m_items)
            {
                var item = good?.m_prefab;
                var shared = item != null ? item.m_itemData?.m_shared : null;
                if (shared == null) continue;
                string cost;
                switch (shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: cost = "LinenThread:4,LeatherScraps:2"; break;
                    case ItemDrop.ItemData.ItemType.Chest: cost = "LinenThread:10,LeatherScraps:4,DeerHide:2"; break;
                    case ItemDrop.ItemData.ItemType.Legs: cost = "LinenThread:8,LeatherScraps:4"; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: cost = "LinenThread:8,DeerHide:2"; break;
                    default: continue;
                }
                // Add may skip the item, so only the growth of ByItem counts as added.
                int before = ByItem.Count;
                Add(Group.Loom, item, Artisan, 2, Cost(cost));
                added += ByItem.Count - before;
            }
            Plugin.Detail("Hildir's loom can weave " + added + " of Hildir's clothes once each is bought.");
        }

        // The loom: a copy of the forge extension that extends the Artisan table instead,
        // dressed as a spinning wheel and built with the hammer.
        private static bool MakeLoom()
        {
            // If the loom prefab already exists, this returns false and the clothes are not
            // registered on this pass.
            if (PrefabManager.Instance.GetPrefab(LoomPrefab) != null || PrefabManager.Instance.GetPrefab(LoomBase) == null || PrefabManager.Instance.GetPrefab(Artisan) == null)
            {
                Plugin.Log.LogWarning("Hildir's loom could not find the pieces to build it from, so it is left out.");
                return false;
            }
            var artisan = PrefabManager.Instance.GetPrefab(Artisan).GetComponent<CraftingStation>();
            var copy = PrefabManager.Instance.CreateClonedPrefab(LoomPrefab, LoomBase);
            var extension = copy != null ? copy.GetComponent<StationExtension>() : null;
            var piece = copy != null ? copy.GetComponent<Piece>() : null;
            if (artisan == null || extension == null || piece == null)
            {
                // A half-made clone is destroyed so no loom without an extension is left
                // registered.
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
                Plugin.Log.LogWarning("Hildir's loom came out without a station extension, so it is left out.");
                return false;
            }
            // The copied forge extension is pointed at the Artisan table, so it raises that
            // station's level and not the forge's.
            extension.m_craftingStation = artisan;
            extension.m_maxStationDistance = 5f;
            extension.m_stack = false;
            Dress(copy, PrefabManager.Instance.GetPrefab(LoomLook));
            var look = PrefabManager.Instance.GetPrefab(LoomLook);
            var lookPiece = look != null ? look.GetComponent<Piece>() : null;
            var custom = new CustomPiece(copy, false, new PieceConfig
            {
                Name = Loc.Token("vendor_loom"),
                Description = Loc.Token("vendor_loom_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = Artisan,
                Icon = lookPiece != null ? lookPiece.m_icon : piece.m_icon,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "LinenThread", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Bronze", Amount = 2, Recover = true }
                }
            });
            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning("Hildir's loom could not be added to the hammer.");
                return false;
            }
            _loom = custom.Piece;
            return true;
        }

        // Copies the look's meshes (its first LOD, or else its active mesh renderers) onto the
        // copy at 0.85 scale and hides the copy's own base.
        private static void Dress(GameObject copy, GameObject look)
        {
            if (copy == null || look == null) return;
            List<Renderer> all = new List<Renderer>();
            var lodGroup = look.GetComponentInChildren<LODGroup>(true);
            var lods = lodGroup != null ? lodGroup.GetLODs() : null;
            if (lods != null && lods.Length != 0 && lods[0].renderers != null)
                all.AddRange(lods[0].renderers);
            else
                all.AddRange(look.GetComponentsInChildren<MeshRenderer>(false));
            GameObject dress = new GameObject("loom");
            dress.layer = copy.layer;
            dress.transform.SetParent(copy.transform, false);
            dress.transform.localScale = Vector3.one * 0.85f;
            Transform reference = look.transform;
            int kept = 0;
            foreach (var renderer in all)
            {
                var meshRenderer = renderer as MeshRenderer;
                var meshFilter = meshRenderer != null ? meshRenderer.GetComponent<MeshFilter>() : null;
                if (meshFilter == null || meshFilter.sharedMesh == null) continue;
                GameObject part = new GameObject(meshRenderer.name) { layer = copy.layer };
                part.transform.SetParent(dress.transform, false);
                // Each part keeps its place and turn relative to the look's root, so the meshes
                // keep their layout under the copy.
                part.transform.localPosition = reference.InverseTransformPoint(meshRenderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(reference.rotation) * meshRenderer.transform.rotation;
                // The world scale is copied, so nested scales on the look carry over before the
                // 0.85 scale of the parent.
                part.transform.localScale = meshRenderer.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = meshRenderer.sharedMaterials;
                kept++;
            }
            // With no usable mesh, the empty holder is removed and the copy keeps its own base
            // visible.
            if (kept == 0)
            {
                UnityEngine.Object.DestroyImmediate(dress);
                return;
            }
            Vetr.HideBase(copy);
            // Renderers copied from the look may arrive disabled or forced off, so both flags are
            // reset.
            foreach (var item in dress.GetComponentsInChildren<Renderer>(true))
            {
                item.enabled = true;
                item.forceRenderingOff = false;
            }
        }

        // Enable or disable every recipe and the loom by its option, then re-teach what was bought.
        internal static void Apply()
        {
            // Each recipe is enabled or disabled by its group option every time Apply runs.
            foreach (var unlock in ByItem.Values)
                if (unlock.Recipe != null) unlock.Recipe.m_enabled = On(unlock.Group);
            if (_loom != null) _loom.m_enabled = On(Group.Loom);
            var self = Player.m_localPlayer;
            // Apply can run before a local player exists; teaching then waits for Spawned.
            if (self != null) Relearn(self);
        }

        /// <summary>
        /// This is null if the method cannot be reached, and then Teach and Relearn do nothing.
        /// </summary>
        private static readonly System.Action<Player, Recipe> Learn = SafeAccess.Call<System.Action<Player, Recipe>>(typeof(Player), "AddKnownRecipe", typeof(Recipe));
        // True only while this mod is doing the teaching itself, so the gate below lets it through.
        private static bool _teaching;

        // Hide trader recipes that are switched off or not yet bought (unless no-cost mode is on).
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        [HarmonyPostfix]
        private static void HideLocked(Player __instance, ref List<Recipe> available)
        {
            // Without trader recipes, a list or a player, the game's list is left as it is.
            if (ByRecipe.Count == 0 || available == null || __instance == null) return;
            bool cheat = __instance.NoCostCheat();
            // A recipe whose group is off is hidden even in no-cost mode. No-cost mode only lifts
            // the purchase requirement.
            available.RemoveAll(recipe => recipe != null && ByRecipe.TryGetValue(recipe, out var unlock)
                && (!On(unlock.Group) || (!cheat && !Has(__instance, unlock.Item))));
        }

        // A trader recipe is only learned when it was bought, in no-cost mode, or when this mod teaches it.
        [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
        [HarmonyPrefix]
        private static bool OnlyBought(Player __instance, Recipe recipe)
        {
            // Teach sets _teaching, so the mod's own teaching always passes this gate. Recipes
            // that are not trader recipes always pass too.
            if (_teaching || recipe == null || __instance == null || ByRecipe.Count == 0) return true;
            if (!ByRecipe.TryGetValue(recipe, out var unlock)) return true;
            // If the check throws, the recipe is let through rather than blocking the game's own
            // learning.
            try { return __instance.NoCostCheat() || Has(__instance, unlock.Item); }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// The flag is cleared in finally, so an exception cannot leave the gate in OnlyBought
        /// open.
        /// </summary>
        private static void Teach(Player player, Recipe recipe)
        {
            if (Learn == null) return;
            _teaching = true;
            try { Learn(player, recipe); }
            finally { _teaching = false; }
        }

        // The bought set, read from the player's custom data once per player and kept after.
        private static Player _readFor;
        private static void Read(Player player)
        {
            // The bought set is read once per player object. Spawned clears _readFor so the next
            // call reads the custom data again.
            if (player == _readFor) return;
            _readFor = player;
            Bought.Clear();
            if (player != null && player.m_customData != null && player.m_customData.TryGetValue(BoughtKey, out var noted) && !string.IsNullOrEmpty(noted))
                foreach (var one in noted.Split(';')) if (one.Length > 0) Bought.Add(one);
        }

        internal static bool Has(Player player, string item)
        {
            Read(player);
            return Bought.Contains(item);
        }

        // Buying is the key: note the purchase and teach the recipe.
        [HarmonyPatch(typeof(Trader), "OnBought")]
        [HarmonyPostfix]
        private static void Bought_(Trader __instance, Trader.TradeItem item)
        {
            var self = Player.m_localPlayer;
            var gameObject = item?.m_prefab != null ? item.m_prefab.gameObject : null;
            // Purchases are matched by prefab name, the same key ByItem uses.
            if (self == null || gameObject == null || !ByItem.TryGetValue(gameObject.name, out var unlock)) return;
            try
            {
                Read(self);
                // HashSet.Add returns false for a good that was already bought, so a repeat
                // purchase changes nothing and shows no message.
                if (!Bought.Add(gameObject.name)) return;       // already yours: no message twice
                // The set is stored as one string joined by ';', for example
                // "SpiceForests;BarrelRings". Read splits it back on ';' and skips empty parts.
                self.m_customData[BoughtKey] = string.Join(";", Bought);
                // The purchase is noted even when the group is switched off. Switching the option
                // on later lets Relearn teach it through Apply.
                if (!On(unlock.Group) || unlock.Recipe == null) return;
                Teach(self, unlock.Recipe);
                string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
                self.Message(MessageHud.MessageType.Center, Loc.T(unlock.Group == Group.Loom ? "vendor_learned_loom" : "vendor_learned", name));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Trader recipes could not note what you bought: " + ex.Message); }
        }

        // On spawn the bought set is read afresh and the bought recipes are taught again.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Only the local player's spawn re-teaches, because the bought set belongs to that
            // player.
            if (__instance == null || __instance != Player.m_localPlayer || Learn == null) return;
            _readFor = null; // the custom data may have loaded since the last read
            Relearn(__instance);
        }

        private static void Relearn(Player __instance)
        {
            if (Learn == null) return;
            try
            {
                foreach (var unlock in ByItem.Values)
                {
                    if (unlock.Recipe == null || !On(unlock.Group) || !Has(__instance, unlock.Item)) continue;
                    // Known recipes are matched by the item's name token, so a recipe already
                    // known is not taught again.
                    if (!__instance.IsRecipeKnown(unlock.Recipe.m_item.m_itemData.m_shared.m_name)) Teach(__instance, unlock.Recipe);
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Trader recipes could not relearn what you bought: " + ex.Message); }
        }
    }
}
