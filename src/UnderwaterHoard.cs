using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The sea folk don't need your coin, and the wreck chests already pay with pennies. So now and
    /// then a chest out there is brimming with <i>theirs</i> — a hoard of Coins, and now and then
    /// still-usable old gear up to your tier — and the sea-cave merchant keeps an eye out for
    /// heirlooms: a Drowned Keepsake in one of the town's chests, and she'll trade it back for Coins.
    /// Every error here falls back to what the game drops anyway.
    /// </summary>
    [HarmonyPatch]
    internal static class UnderwaterHoard
    {
        /// <summary>The heirloom: a clone of the game's SilverNecklace, tinted teal.</summary>
        internal const string Keepsake = "MP_UW_Keepsake";
        internal const string KeepsakeBase = "SilverNecklace";

        /// <summary>The errand's stage, per player, kept in the player's custom data: whether she
        /// has asked yet, whether they've found it, and whether it is over.</summary>
        internal const string ErrandKey = "MP_UW_Errand";
        internal const string Asked = "1";
        internal const string Found = "2";
        internal const string Finished = "3";

        /// <summary>Marks whose name starts with this are towns; a chest within reach of one is in
        /// town.</summary>
        internal const string TownMark = "MP_UW_Hall";
        internal const float TownReach = 30f;

        /// <summary>The chance of a hoard in a town chest and in a chest out on a wreck.</summary>
        internal const float TownHoardChance = 0.6f;
        internal const float WreckHoardChance = 0.35f;

        /// <summary>Coins runs: towns are the richest places a dive goes, so theirs keeps the
        /// widest run.</summary>
        internal const int TownCoinsLeast = 40;
        internal const int TownCoinsMost = 90;
        internal const int WreckCoinsLeast = 20;
        internal const int WreckCoinsMost = 50;

        /// <summary>How much each boss down adds to a hoard, as a share of its base.</summary>
        internal const float CoinsPerTier = 0.5f;

        /// <summary>Old gear: the chance a chest holds any, and how worn it is found, as a share of
        /// its full durability.</summary>
        internal const float OldGearChance = 0.35f;
        internal const float WornLeast = 0.25f;
        internal const float WornMost = 0.5f;

        /// <summary>Her reward for the keepsake, and what each boss down adds to it.</summary>
        internal const int ErrandCoins = 150;
        internal const int ErrandCoinsPerTier = 75;

        /// <summary>What the last fill or errand gave, for the info panel.</summary>
        internal static int LastCoins;          // the last pay in Coins; 0 = no hoard this time
        internal static string LastGear = "";   // the prefab of any old gear already added
        internal static string LastErrand = ""; // how the errand moved last

        private static readonly Color KeepsakeTint = new Color(0.35f, 0.85f, 0.8f);

        /// <summary>The bosses, in game order: the world's tier is how far along this list it has
        /// come.</summary>
        internal static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>Old gear a chest may hold, by world tier, from flint and leather up to
        /// flametal.</summary>
        internal static readonly string[][] OldGear =
        {
            new[] { "AxeFlint", "SpearFlint", "KnifeFlint", "Club", "ArmorLeatherChest", "HelmetLeather" },
            new[] { "AxeFlint", "SpearFlint", "KnifeFlint", "ArmorLeatherLegs", "ShieldWood", "HelmetLeather" },
            new[] { "AxeBronze", "SwordBronze", "MaceBronze", "SpearBronze", "HelmetBronze", "ArmorBronzeChest", "ShieldBronzeBuckler" },
            new[] { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "HelmetIron", "ArmorIronChest", "ShieldBanded" },
            new[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "HelmetDrake", "ArmorWolfChest", "ShieldSilver" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "KnifeBlackMetal", "AtgeirBlackmetal", "ArmorPaddedCuirass", "ShieldBlackmetal" },
            new[] { "SwordMistwalker", "SpearCarapace", "KnifeSkollAndHati", "HelmetCarapace", "ArmorCarapaceChest", "ShieldCarapace" },
            new[] { "MaceEldner", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "ShieldFlametal" }
        };

        internal static bool On { get { return Underwater.On; } }

        /// <summary>Registers the keepsake, once. On a build of the game that no longer carries the
        /// base item there is nothing to clone, so the errand is simply left out.</summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            // This check also returns when the keepsake prefab already exists, so a second
            // registration never clones it twice.
            if (PrefabManager.Instance.GetPrefab(Keepsake) != null ||
                PrefabManager.Instance.GetPrefab(KeepsakeBase) == null)
            {
                Plugin.Log.LogWarning("Sea hoards found no SilverNecklace in this build of the game, " +
                    "so the drowned keepsake errand is left out.");
                return;
            }

            var recolored = PrefabManager.Instance.CreateClonedPrefab(Keepsake, KeepsakeBase);
            var drop = recolored != null ? recolored.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;   // a wearable above guarantees one, but no error path may go wrong
            }

            var shared = drop.m_itemData.m_shared;
            // The errand later finds the keepsake in the bag by this same token, so the name given
            // here and the lookup in Talk must stay equal.
            shared.m_name = Loc.Token("uw_item_keepsake");
            shared.m_description = Loc.Token("uw_item_keepsake_desc");
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            shared.m_value = 0;              // worthless to the game's merchants — it is valued by
            shared.m_teleportable = true;    // her, and by no one else
            FishingItems.Paint(recolored, KeepsakeTint, TownHoardChance, true);

            // The icon is tinted from the base item's first icon, or from nothing if it has none;
            // its original icons stay whenever tinting gives back null.
            var icon = FishingItems.TintIcon(
                shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                KeepsakeTint, TownHoardChance, Keepsake);
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }

            if (!ItemManager.Instance.AddItem(new CustomItem(recolored, false)))
            {
                Plugin.Log.LogWarning("Sea hoards could not add the drowned keepsake to the game.");
            }
        }
        private static bool _registered;

        // ---- the numbers ----------------------------------------------------

        /// <summary>The world's point on the ladder: one past the furthest boss down, in game
        /// order.</summary>
        internal static int Tier(System.Func<string, bool> has)
        {
            int n = 0;
            for (int i = 0; i < BossKeys.Length; i++)
            {
                if (has(BossKeys[i]))
                {
                    n = i + 1;
                }
            }
            return n;
        }

        internal static int WorldTier()
        {
            var zones = ZoneSystem.instance;
            // With no zone system loaded yet, every number falls back to tier 0.
            return zones == null ? 0 : Tier(key => zones.GetGlobalKey(key));
        }

        /// <summary>A count of Coins: <paramref name="roll"/> lands it between
        /// <paramref name="least"/> and <paramref name="most"/>, and each step of
        /// <paramref name="tier"/> adds <see cref="CoinsPerTier"/> of it. Rounded.</summary>
        internal static int Coins(int least, int most, int tier, float roll)
        {
            return Mathf.RoundToInt((least + Mathf.FloorToInt(Mathf.Clamp01(roll) * (most - least))) *
                (1f + CoinsPerTier * Mathf.Clamp(tier, 0, BossKeys.Length)));
        }

        /// <summary>The old gear a chest may hold at this tier.</summary>
        internal static string[] GearFor(int tier)
        {
            // There are eight rows for tiers 0 through 7, one past each boss; the clamp keeps any
            // out-of-range tier on the first or last row.
            return OldGear[Mathf.Clamp(tier, 0, OldGear.Length - 1)];
        }

        /// <summary>How worn old gear is found: between <see cref="WornLeast"/> and
        /// <see cref="WornMost"/> of its full durability.</summary>
        internal static float Worn(float roll)
        {
            // A roll of 0.5 gives 0.375 of full durability.
            return Mathf.Lerp(WornLeast, WornMost, Mathf.Clamp01(roll));
        }

        // ---- the towns ------------------------------------------------------

        internal static bool InTown(Vector3 at)
        {
            var live = UnderwaterMark.Live;
            // Any one mark within reach is enough; the first match ends the search.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                UnderwaterMark town = live[i];
                // Distance is taken across the ground only, so a chest deep below a town mark
                // still counts as in town.
                if (town != null && town.name.StartsWith(TownMark, StringComparison.Ordinal) &&
                    Utils.DistanceXZ(town.transform.position, at) <= TownReach)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- the chest's share (every error path keeps what it was) ---------

        /// <summary>A stack cloned from the item's live prefab, so it carries the shared data and
        /// drop prefab the game expects; null if there is no such item.</summary>
        private static ItemDrop.ItemData Make(string prefab, int stack)
        {
            // The mod's own gear registry is asked first, the game's object database second.
            var item = UnderwaterGear.ItemPrefab(prefab)
                ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null);
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = item;
            // The stack is held between 1 and the item's own stack size, so a larger count of
            // Coins is cut to a single full stack.
            data.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, data.m_shared.m_maxStackSize));
            // Found items are always quality 1, whatever the world tier.
            data.m_quality = 1;
            return data;
        }

        /// <summary>Adds the hoard, then old gear — each on its own chance, each only if the bag
        /// has a place, both leaving the chest as it was when they don't land. Returns how many
        /// fills went in, for the info panel.</summary>
        internal static int Fill(Container box, Inventory bag)
        {
            if (!On || box == null || bag == null)
            {
                return 0;
            }
            int fills = 0;
            var tier = WorldTier();
            var town = InTown(box.transform.position);
            // Cleared on every fill, so the info panel never shows a hoard from an earlier chest.
            LastCoins = 0;
            LastGear = "";

            // The hoard and the old gear roll apart, so a chest may get both, either or neither.
            if (UnityEngine.Random.value < (town ? TownHoardChance : WreckHoardChance))
            {
                var pennies = town
                    ? Coins(TownCoinsLeast, TownCoinsMost, tier, UnityEngine.Random.value)
                    : Coins(WreckCoinsLeast, WreckCoinsMost, tier, UnityEngine.Random.value);
                var coins = Make("Coins", pennies);
                // LastCoins is only set once the Coins are really in the chest; a full bag leaves
                // it at 0.
                if (coins != null && bag.AddItem(coins))
                {
                    LastCoins = pennies;
                    fills++;
                }
            }

            if (UnityEngine.Random.value < OldGearChance)
            {
                var pieces = GearFor(tier);
                string gear = pieces[UnityEngine.Random.Range(0, pieces.Length)];
                var item = Make(gear, 1);
                if (item != null)
                {
                    // Items with no durability, such as some shields or clothing, keep what they
                    // were cloned with.
                    if (item.m_shared.m_useDurability)
                    {
                        item.m_durability = item.GetMaxDurability() * Worn(UnityEngine.Random.value);
                    }
                    if (bag.AddItem(item))
                    {
                        LastGear = gear;
                        fills++;
                    }
                }
            }
            return fills;
        }

        // ---- her errand -----------------------------------------------------

        internal static string Stage(Player player)
        {
            string stage;
            // An empty string means the errand has not started; Asked, Found and Finished are the
            // only other values written.
            return player != null && player.m_customData != null && player.m_customData.TryGetValue(ErrandKey, out stage)
                ? stage : "";
        }

        internal static void SetStage(Player player, string stage)
        {
            if (player != null && player.m_customData != null)
            {
                // The stage lives in the player's custom data, so it goes with that character
                // between worlds.
                player.m_customData[ErrandKey] = stage;
            }
        }

        internal static int Reward(int tier)
        {
            return ErrandCoins + ErrandCoinsPerTier * Mathf.Clamp(tier, 0, BossKeys.Length);
        }

        /// <summary>Moves the errand on when the player talks to her: she asks, reminds, asks
        /// again for a lost keepsake, or pays Coins for it. Returns how the errand moved this
        /// talk, for the info panel.</summary>
        internal static string Talk(Player player, bool toldBefore)
        {
            if (!On || player == null || player != Player.m_localPlayer ||
                !UnderwaterLore.Told(player))
            {
                return "";
            }

            string stage = Stage(player);
            var bag = player.GetInventory();
            if (stage == "")
            {
                if (!toldBefore)
                {
                    // A player who is told her lore for the first time on this very talk gets no
                    // errand yet; it starts on the following talk.
                    return "";   // no errand on the first talk
                }
                SetStage(player, Asked);
                player.Message(MessageHud.MessageType.Center, Loc.T("uw_errand_ask"), 0, null);
                return LastErrand = "asked";
            }

            if (stage == Asked)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("uw_errand_remind"), 0, null);
                return LastErrand = "reminded";
            }

            if (stage == Found)
            {
                // Inventory lookup goes by the shared name, which is the token set at
                // registration, not by prefab name.
                var keep = bag != null ? bag.GetItem(Loc.Token("uw_item_keepsake")) : null;
                if (keep == null)
                {
                    // the keepsake is gone from the bag: she asks again, and it can be found again
                    SetStage(player, Asked);
                    player.Message(MessageHud.MessageType.Center, Loc.T("uw_errand_lost"), 0, null);
                    return LastErrand = "lost";
                }

                int pennies = Reward(WorldTier());
                var coins = Make("Coins", pennies);
                // The keepsake leaves the bag before the pay goes in, so a full bag has the freed
                // slot to take the Coins.
                bag.RemoveItem(keep, 1);
                // If the bag still has no room, the Coins fall in front of the player at chest
                // height, so the pay is never lost with a full bag.
                if (coins != null && !bag.AddItem(coins))
                {
                    ItemDrop.DropItem(coins, pennies,
                        player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
                // Finished is set whether the Coins went into the bag or onto the ground; from
                // here on Talk only returns an empty move.
                SetStage(player, Finished);
                LastCoins = pennies;
                player.Message(MessageHud.MessageType.Center, Loc.T("uw_errand_done", pennies), 0, null);
                return LastErrand = "paid";
            }
            return LastErrand = "";   // Finished: a customer like any other
        }

        /// <summary>Checked when they open a sea chest in town while she is waiting: the keepsake
        /// goes into the player's bag, or stays for another chest if the bag is full.</summary>
        internal static string Open(Player player, Container box)
        {
            // Only the local player's errand moves, and only while she is waiting and the chest is
            // within town reach.
            if (!On || player == null || player != Player.m_localPlayer || box == null ||
                Stage(player) != Asked || !InTown(box.transform.position))
            {
                return "";
            }

            var keep = Make(Keepsake, 1);
            var bag = player.GetInventory();
            if (keep == null || bag == null)
            {
                return "";
            }
            if (!bag.AddItem(keep))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("uw_plates_bag_full"), 0, null);
                // The stage stays Asked, so the next town chest opened with room in the bag tries
                // again.
                return "full";
            }
            SetStage(player, Found);
            player.Message(MessageHud.MessageType.Center, Loc.T("uw_errand_found"), 0, null);
            return LastErrand = "found";
        }

        internal static string HoverLine(Player player)
        {
            if (!On || player == null || !UnderwaterLore.Told(player))
            {
                return "";
            }
            string stage = Stage(player);
            if (stage == "")
            {
                return Loc.Token("uw_errand_hover_new");
            }
            // Only a new errand or a keepsake ready to hand in gets a line; while she waits, or
            // once it is over, nothing is added.
            return stage == Found ? Loc.Token("uw_errand_hover_back") : "";
        }

        private static bool IsMerchant(Trader trader)
        {
            return trader != null && trader.GetComponent<UnderwaterMerchantLook>() != null;
        }

        // ---- patches --------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static void ToldBefore(Trader __instance, Humanoid character, out bool __state)
        {
            // Captured in the prefix, before the game's own Interact runs, so the postfix can tell
            // a talk before she had told her lore from a later one.
            __state = IsMerchant(__instance) && character is Player p && UnderwaterLore.Told(p);
        }

        [HarmonyPostfix]
        [HarmonyPriority(200)]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static void Errand(Trader __instance, Humanoid character, bool hold, bool __state)
        {
            // Holding the use key repeats Interact; only a single press moves the errand.
            if (hold || !IsMerchant(__instance) || !(character is Player player))
            {
                return;
            }
            try
            {
                Talk(player, __state);
            }
            catch (Exception ex)   // the base talk already happened; this only ever adds to it
            {
                Plugin.Log.LogWarning("The Sjø-folk errand could not go on, the merchant still trades. " + ex.Message);
            }
        }

        /// <summary>Adds her errand line after the shop's own hover text.</summary>
        [HarmonyPostfix]
        [HarmonyPriority(100)]
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
        private static void ErrandHover(Trader __instance, ref string __result)
        {
            if (!IsMerchant(__instance) || Localization.instance == null)
            {
                return;
            }
            string line = HoverLine(Player.m_localPlayer);
            if (line.Length > 0)
            {
                // The token is localized here at the end, as a new line under the shop's own text.
                __result += "\n" + Localization.instance.Localize(line);
            }
        }

        /// <summary>The hoard goes in after <c>AddDefaultItems</c>' own draw, and only in the wreck
        /// chests tagged <c>MP_UW_WreckChest</c>, so no other container is touched.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static void FirstFill(Container __instance)
        {
            // Tested by prefab name, so only the wreck chests get a hoard, never any other
            // container.
            if (!On || __instance == null ||
                Utils.GetPrefabName(__instance.gameObject) != "MP_UW_WreckChest")
            {
                return;
            }
            try
            {
                // This runs only where the game calls AddDefaultItems, after its own loot draw, so
                // the hoard adds to that loot and never replaces it.
                Fill(__instance, __instance.GetInventory());
            }
            catch (Exception ex)   // the chest keeps its usual loot if the hoard can't be added
            {
                Plugin.Log.LogWarning("A sea chest kept its usual loot, the hoard could not be added. " + ex.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static void KeepsakeInChest(Container __instance, Humanoid character, bool hold, bool __result)
        {
            // Only a real open of a sea chest counts; a failed or held interact never hands out
            // the keepsake.
            if (hold || !__result || __instance == null ||
                __instance.GetComponent<UnderwaterSeaChest>() == null || !(character is Player player))
            {
                return;
            }
            try
            {
                Open(player, __instance);
            }
            catch (Exception ex)   // the chest still opens as usual
            {
                Plugin.Log.LogWarning("The drowned keepsake could not be found in this chest, it stays for the next one. " + ex.Message);
            }
        }
    }
}
