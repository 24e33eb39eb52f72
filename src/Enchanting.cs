// Enchanting: the table, the runestones and matter a change to a piece of gear costs, and the changes themselves.
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// At the enchanting table, or a Jarl's Bench with its Enchant pillar, a piece of gear from the
    /// bag is made a tier, raised, rerolled with some marks kept, given a mark, has one
    /// strengthened or taken off, a curse lifted, or a focus rune set into it. Each costs
    /// runestones, taken from the bag first and then from the chests around; a mark struck in
    /// costs the tier's matter as well.
    /// </summary>
    [HarmonyPatch]
    internal static class Enchanting
    {
        internal const string TablePrefab = "MP_EnchantTable";
        private const string StonePrefab = "MP_Runestone";
        private const float StoreReach = 10f;

        /// <summary>What each tier's struck marks cost besides runestones, Magic to Legendary.</summary>
        private static readonly string[] Matters = { "GreydwarfEye", "SurtlingCore", "Crystal", "BlackCore" };
        private static readonly int[] MatterPrices = { 3, 2, 2, 1 };

        /// <summary>What raising to each tier costs in runestones.</summary>
        private static readonly int[] RaisePrices = { 0, 3, 6, 12, 24 };

        internal static Synced<bool> Enabled;
        internal static Synced<int> StoneChance;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static readonly string TableToken = Loc.Token("ench_table_name");
        internal static readonly string StoneToken = Loc.Token("ench_stone_name");

        internal const int RerollPrice = 2;
        internal const int RemovePrice = 3;
        internal const int LiftPrice = 8;

        internal static int RaisePrice(int tier) => RaisePrices[Mathf.Clamp(tier, 0, RaisePrices.Length - 1)];

        /// <summary>Raising with marks kept: each kept one costs a reroll's price more.</summary>
        internal static int RaisePriceWith(int tier, int kept) => RaisePrice(tier) + Mathf.Max(0, kept) * RerollPrice;

        /// <summary>A reroll, and a reroll's price more for each mark kept.</summary>
        internal static int RerollPriceWith(int kept) => RerollPrice * (1 + Mathf.Max(0, kept));

        /// <summary>Strengthening costs two more for every step the mark has already taken.</summary>
        internal static int StrengthenPrice(int steps) => 2 + 2 * Mathf.Max(0, steps);

        /// <summary>A kind or ward costs the same at every tier; a quality more the higher the tier.</summary>
        internal static int InscribePrice(string code, int tier) => code == "knd" || code == "wrd" ? 6 : 3 + 2 * Mathf.Max(1, tier);

        /// <summary>The matter a mark struck on a piece of a tier takes, and how much.</summary>
        internal static bool Matter(int tier, out string matter, out int price)
        {
            matter = null;
            price = 0;
            if (tier < 1 || tier > Matters.Length || ObjectDB.instance == null)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Matters[tier - 1]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                return false;
            }
            matter = drop.m_itemData.m_shared.m_name;
            price = MatterPrices[tier - 1];
            return true;
        }

        // ------------------------------------------------------------------ the table

        /// <summary>Does a station enchant: the table, or a Jarl's Bench with its Enchant pillar.</summary>
        internal static bool Serves(Player player, CraftingStation station)
        {
            if (!On || player == null || station == null)
            {
                return false;
            }
            return Utils.GetPrefabName(station.gameObject) == TablePrefab || JarlsBench.Hosts(station);
        }

        /// <summary>The enchanting station the player is using now, or null.</summary>
        internal static CraftingStation AtTable(Player player)
        {
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            return Serves(player, station) ? station : null;
        }

        /// <summary>An enchanting station in reach of the player, or null.</summary>
        internal static CraftingStation TableNear(Player player)
        {
            if (!On || player == null)
            {
                return null;
            }
            Vector3 at = player.transform.position;
            CraftingStation table = CraftingStation.HaveBuildStationInRange(TableToken, at);
            return table != null ? table : JarlsBench.HostNear(at);
        }

        private static bool _registered;

        /// <summary>
        /// Adds the runestone that creatures drop and the table that spends it, both cloned from the
        /// game's own prefabs. The table follows the switch through ShowTable.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            GameObject stone = PrefabManager.Instance.CreateClonedPrefab(StonePrefab, "Ruby");
            if (stone != null)
            {
                ItemManager.Instance.AddItem(new CustomItem(stone, false, new ItemConfig
                {
                    Name = StoneToken,
                    Description = Loc.Token("ench_stone_desc")
                }));
            }
            GameObject table = PrefabManager.Instance.CreateClonedPrefab(TablePrefab, "piece_workbench");
            if (table == null)
            {
                Plugin.Log.LogWarning("Could not clone a table for the enchanting table, so it will be unavailable.");
                return;
            }
            CraftingStation station = table.GetComponent<CraftingStation>();
            if (station != null)
            {
                station.m_name = TableToken;
                station.m_showBasicRecipies = false;
                station.m_rangeBuild = 0f;
            }
            table.AddComponent<EnchantTableGlow>();
            PieceManager.Instance.AddPiece(new CustomPiece(table, false, new PieceConfig
            {
                Name = TableToken,
                Description = Loc.Token("ench_table_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = Matters[0], Amount = 10, Recover = true },
                    new RequirementConfig { Item = Matters[1], Amount = 2, Recover = true }
                }
            }));
            ConfigSync.Changed += ShowTable;
            PieceManager.OnPiecesRegistered += ShowTable;
        }

        /// <summary>The table is in the hammer while enchanting is on and no Jarl's Bench has taken its work.</summary>
        internal static void ShowTable()
        {
            GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(TablePrefab) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_enabled = On && !JarlsBench.Moving;
            }
        }

        /// <summary>What the table is built from, as a list of amounts and names; empty where there is none.</summary>
        internal static string StoneNeeds()
        {
            GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(TablePrefab) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null)
            {
                return "";
            }
            StringBuilder needs = new StringBuilder();
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement?.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }
                if (needs.Length > 0)
                {
                    needs.Append(", ");
                }
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                needs.Append(requirement.m_amount).Append(' ')
                    .Append(Localization.instance != null ? Localization.instance.Localize(name) : name);
            }
            return needs.ToString();
        }

        /// <summary>Does the crafting side of the table have something the player can make now: a focus rune.</summary>
        internal static bool CraftFirst(Player player) => FocusRunes.CanMakeAny(player);

        /// <summary>Can the player make a recipe from the bag and the chests around the table.</summary>
        internal static bool CanMake(Player player, Recipe recipe)
        {
            if (player == null || recipe == null || !recipe.m_enabled)
            {
                return false;
            }
            if (player.NoCostCheat())
            {
                return true;
            }
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem != null && requirement.m_amount > 0
                    && Have(player, requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
                {
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------------ paying

        /// <summary>How many of a thing the player has in the chests around the table they are at.</summary>
        internal static int Stored(Player player, string token)
        {
            CraftingStation table = player != null ? AtTable(player) ?? TableNear(player) : null;
            if (table == null || string.IsNullOrEmpty(token))
            {
                return 0;
            }
            int count = 0;
            foreach (Container chest in Nearby.Containers(table.transform.position, StoreReach))
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory != null)
                {
                    count += inventory.CountItems(token);
                }
            }
            return count;
        }

        /// <summary>How many of a thing the player has, in the bag and in the chests around the table.</summary>
        internal static int Have(Player player, string token)
        {
            if (player == null || string.IsNullOrEmpty(token))
            {
                return 0;
            }
            return player.GetInventory().CountItems(token) + Stored(player, token);
        }

        internal static int Stones(Player player) => Have(player, StoneToken);

        /// <summary>How many runestones the player can pay with: all of them, or no end of them without costs.</summary>
        internal static int Afford(Player player) => AffordOf(player, StoneToken);

        internal static int AffordOf(Player player, string token)
        {
            if (player == null)
            {
                return 0;
            }
            return player.NoCostCheat() ? int.MaxValue / 2 : Have(player, token);
        }

        /// <summary>Takes a count of a thing, from the bag first and then the chests; false, and nothing taken, where there is not enough.</summary>
        internal static bool Spend(Player player, string token, int count)
        {
            if (player == null || count <= 0 || player.NoCostCheat())
            {
                return player != null;
            }
            if (Have(player, token) < count)
            {
                return false;
            }
            Inventory bag = player.GetInventory();
            int fromBag = Mathf.Min(count, bag.CountItems(token));
            if (fromBag > 0)
            {
                bag.RemoveItem(token, fromBag);
            }
            int left = count - fromBag;
            CraftingStation table = AtTable(player) ?? TableNear(player);
            if (left > 0 && table != null)
            {
                foreach (Container chest in Nearby.Containers(table.transform.position, StoreReach))
                {
                    Inventory inventory = chest != null ? chest.GetInventory() : null;
                    int there = inventory != null ? Mathf.Min(left, inventory.CountItems(token)) : 0;
                    if (there <= 0)
                    {
                        continue;
                    }
                    inventory.RemoveItem(token, there);
                    left -= there;
                    if (left <= 0)
                    {
                        break;
                    }
                }
            }
            return left <= 0;
        }

        // ------------------------------------------------------------------ the changes

        /// <summary>May this piece be changed here now: enchanting and rarity on, at a table or near one, the piece in the bag and no legendary.</summary>
        private static bool Ready(Player player, ItemDrop.ItemData item)
        {
            return On && LootRarity.On && player != null && item != null && (AtTable(player) ?? TableNear(player)) != null
                   && player.GetInventory().ContainsItem(item) && LootRarity.CanCarry(item) && !SupporterLegendaries.Is(item);
        }

        /// <summary>Pays a price in runestones where the player can; false where not.</summary>
        private static bool Pay(Player player, int price)
        {
            return Afford(player) >= price && Spend(player, StoneToken, price);
        }

        /// <summary>Raises a piece a tier (a plain one to Magic), or rerolls its marks at its tier, keeping the ones named.</summary>
        internal static bool Step(Player player, ItemDrop.ItemData item, bool raise, HashSet<string> locks = null)
        {
            if (!Ready(player, item))
            {
                return false;
            }
            int tier = LootRarity.TierOf(item);
            int kept = locks != null ? locks.Count : 0;
            if (raise)
            {
                if (tier >= 4)
                {
                    return false;
                }
                int price = tier == 0 ? RaisePrice(1) : RaisePriceWith(tier + 1, kept);
                if (Afford(player) < price)
                {
                    return false;
                }
                bool done = tier == 0 ? LootRarity.Give(item, 1) : LootRarity.Redraw(item, tier + 1, locks) || LootRarity.TierOf(item) == tier + 1;
                return done && Pay(player, price);
            }
            if (tier == 0 || LootRarity.DrawsWith(item, tier, kept) <= 0)
            {
                return false;
            }
            int cost = RerollPriceWith(kept);
            if (Afford(player) < cost)
            {
                return false;
            }
            return LootRarity.Redraw(item, tier, locks) && Pay(player, cost);
        }

        /// <summary>Strikes one of a piece's options onto it, for runestones and its tier's matter.</summary>
        internal static bool InscribeMark(Player player, ItemDrop.ItemData item, string key)
        {
            if (!Ready(player, item))
            {
                return false;
            }
            int tier = LootRarity.TierOf(item);
            LootRarity.Option option = LootRarity.Options(item).Find(o => o.Key == key);
            if (tier <= 0 || option == null)
            {
                return false;
            }
            int price = InscribePrice(option.Code, tier);
            bool matters = Matter(tier, out string matter, out int amount);
            if (Afford(player) < price || (matters && AffordOf(player, matter) < amount))
            {
                return false;
            }
            if (!LootRarity.Inscribe(item, key))
            {
                return false;
            }
            Pay(player, price);
            if (matters)
            {
                Spend(player, matter, amount);
            }
            return true;
        }

        internal static bool StrengthenMark(Player player, ItemDrop.ItemData item, string code)
        {
            if (!Ready(player, item) || !LootRarity.StrengthOf(item, code, out _, out _, out int steps))
            {
                return false;
            }
            int price = StrengthenPrice(steps);
            return Afford(player) >= price && LootRarity.Strengthen(item, code) && Pay(player, price);
        }

        internal static bool RemoveMark(Player player, ItemDrop.ItemData item, string code)
        {
            if (!Ready(player, item) || !LootRarity.CanRemove(item, code) || Afford(player) < RemovePrice)
            {
                return false;
            }
            return LootRarity.RemoveMark(item, code) && Pay(player, RemovePrice);
        }

        internal static bool Lift(Player player, ItemDrop.ItemData item)
        {
            if (!Ready(player, item) || !LootRarity.Cursed(item) || Afford(player) < LiftPrice)
            {
                return false;
            }
            return LootRarity.Lift(item) && Pay(player, LiftPrice);
        }

        /// <summary>Sets a focus rune's spell into a piece; the rune is used up.</summary>
        internal static bool FocusWith(Player player, ItemDrop.ItemData item, int spell, string rune)
        {
            if (!Ready(player, item) || !LootRarity.CanTakeSpell(item, spell) || Have(player, rune) <= 0)
            {
                return false;
            }
            return LootRarity.GiveSpell(item, spell) && Spend(player, rune, 1);
        }

        // ------------------------------------------------------------------ the stones

        /// <summary>A creature that falls in the wild leaves a runestone by the setting's chance.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void RunestonesDrop(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            int chance = StoneChance != null ? Mathf.Clamp(StoneChance.Value, 0, 100) : 0;
            if (!On || chance <= 0 || __instance == null || __result == null || ObjectDB.instance == null)
            {
                return;
            }
            Character body = __instance.GetComponent<Character>();
            if (body == null || body.IsPlayer() || body.IsTamed() || UnityEngine.Random.Range(0, 100) >= chance)
            {
                return;
            }
            GameObject stone = ObjectDB.instance.GetItemPrefab(StonePrefab);
            if (stone != null)
            {
                __result.Add(new KeyValuePair<GameObject, int>(stone, 1));
            }
        }
    }
}
