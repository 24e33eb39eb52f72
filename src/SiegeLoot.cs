using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Looting a captured fort: a wooden chest with materials of the fort's tier and the tier below,
    /// and, when the rarity system awards items, pieces of that tier's own gear graded by it.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeLoot
    {
        // A chest placed here has no creator. Such a chest is kept from wearing away for lack of
        // support; it is checked per instance each time its wear updates, so the prefab stays as the
        // game built it.
        [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static void StandWithoutSupport(WearNTear __instance)
        {
            // Only pieces that would wear without support are checked, and never when the view
            // field could not be reached.
            if (__instance == null || !__instance.m_noSupportWear || WearView == null) return;
            ZNetView view = WearView(__instance);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Creator 0 marks a chest this mod placed; a chest built by a player still wears as
            // usual.
            if (zdo != null && zdo.GetPrefab() == ChestHash && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                __instance.m_noSupportWear = false;
        }

        // Fills a new chest with up to `wanted` stacks; a chest that got nothing is destroyed and
        // reported as a failure.
        internal static bool Chest(Vector3 spot, int tier, int wanted)
        {
            ZDOID made;
            return Chest(spot, tier, wanted, out made);
        }

        // `made` is the chest's ZDO id once it is saved, ZDOID.None on failure.
        internal static bool Chest(Vector3 spot, int tier, int wanted, out ZDOID made)
        {
            made = ZDOID.None;
            if (ZNetScene.instance == null || ObjectDB.instance == null) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null) return false;

            GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var cont = go != null ? go.GetComponent<Container>() : null;
            var nview = go != null ? go.GetComponent<ZNetView>() : null;
            var inv = cont != null ? cont.GetInventory() : null;
            if (cont == null || nview == null || !nview.IsValid() || inv == null)
            {
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }

            // Marked as already filled so the game adds no default items of its own.
            nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
            inv.RemoveAll();

            var pool = new List<string>();
            // Tiers outside the table are clamped. Tier 0 draws from the Meadows only; higher
            // tiers also draw from the tier below.
            int idx = Mathf.Clamp(tier, 0, Goods.Length - 1);
            pool.AddRange(Goods[idx]);
            if (idx > 0) pool.AddRange(Goods[idx - 1]);

            int put = 0;
            // Between 1 and 12 stacks. The pool has at most 14 entries, so fewer stacks may be
            // placed.
            wanted = Mathf.Clamp(wanted, 1, 12);
            while (put < wanted && pool.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, pool.Count);
                string[] line = pool[i].Split(':');
                // Each entry is drawn at most once, so no material repeats. The same name from
                // both tiers, such as Coins, can still appear twice.
                pool.RemoveAt(i);
                GameObject item = ObjectDB.instance.GetItemPrefab(line[0]);
                if (item == null || item.GetComponent<ItemDrop>() == null) continue;
                // Entries are "name:min:max" with both bounds inclusive, hence hi + 1 for
                // Random.Range.
                int amount = int.Parse(line[1]);
                int hi = int.Parse(line[2]);
                if (inv.AddItem(item, UnityEngine.Random.Range(amount, hi + 1))) put++;
            }

            if (put == 0)
            {
                // The view is claimed before it is destroyed; see the note on the same line.
                nview.ClaimOwnership(); // Destroy on a remote ZNetView neither removes it nor frees its ZDO
                nview.Destroy();
                return false;
            }
            // Skipped if the Save method could not be found.
            SaveContainer?.Invoke(cont);
            made = nview.GetZDO().m_uid;
            return true;
        }

        // Up to `count` pieces of the tier's own gear, each graded by the rarity system and dropped at
        // the spot. False when the rarity system does not award items or nothing could be placed.
        internal static bool Rare(Vector3 spot, int tier, int count, int rarity)
        {
            if (ObjectDB.instance == null || !LootRarity.Awards) return false;
            // Tiers are clamped to the seven gear lists, so tiers above Ashlands use Ashlands
            // gear.
            var pool = new List<string>(Arms[Mathf.Clamp(tier, 0, Arms.Length - 1)]);
            int placed = 0;
            while (placed < count && pool.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, pool.Count);
                string name = pool[i];
                pool.RemoveAt(i);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared == null) continue;
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = 1;
                // Quality is set before durability so the maximum matches quality 1.
                data.m_quality = 1;
                data.m_durability = data.GetMaxDurability(); // full durability for quality 1
                // Rarity is clamped to 1–4. An item the rarity system declines is dropped from the
                // pool and not placed.
                if (!LootRarity.Award(data, Mathf.Clamp(rarity, 1, 4))) continue;
                ItemDrop.DropItem(data, 1, spot + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
                placed++;
            }
            return placed > 0;
        }

        private static readonly string[][] Goods = {
            new[] { "Coins:20:45", "Resin:8:16", "Feathers:6:14", "Flint:6:12", "DeerHide:3:6", "Honey:3:6", "LeatherScraps:5:10" },                        // Meadows
            new[] { "Coins:30:60", "Bronze:2:5", "TrollHide:2:4", "Amber:1:3", "AmberPearl:1:2", "SurtlingCore:1:3", "FineWood:8:15" },                        // Black Forest
            new[] { "Coins:40:80", "Iron:3:6", "IronScrap:4:8", "Guck:3:6", "Chain:1:2", "Ruby:1:3", "ElderBark:6:12" },                                       // Swamp
            new[] { "Coins:50:100", "Silver:3:6", "WolfPelt:2:5", "Obsidian:4:8", "FreezeGland:2:4", "Crystal:2:5", "Ruby:2:4" },                               // Mountains
            new[] { "Coins:60:120", "BlackMetal:3:6", "Needle:6:12", "LinenThread:6:12", "LoxPelt:2:4", "GoblinTotem:1:2", "Tar:4:8" },                        // Plains
            new[] { "Coins:70:140", "Eitr:3:6", "Softtissue:3:6", "Carapace:4:8", "Sap:4:8", "BlackCore:1:2", "RoyalJelly:3:6" },                               // Mistlands
            new[] { "Coins:90:180", "FlametalNew:3:6", "CharredBone:4:8", "AskHide:2:4", "Grausten:6:12", "CelestialFeather:1:2", "MoltenCore:1:2" },           // Ashlands
        };

        // Each tier's own gear, handed out at quality 1 before the rarity system grades it.
        private static readonly string[][] Arms = {
            new[] { "Club", "AxeFlint", "SpearFlint", "Bow", "ArmorLeatherChest", "ArmorLeatherLegs" },
            new[] { "SwordBronze", "MaceBronze", "AxeBronze", "ShieldBronzeBuckler", "ArmorBronzeChest", "HelmetBronze" },
            new[] { "SwordIron", "MaceIron", "AtgeirIron", "ShieldIronSquare", "ArmorIronChest", "HelmetIron" },
            new[] { "SwordSilver", "SpearWolfFang", "BowDraugrFang", "ShieldSilver", "ArmorWolfChest", "HelmetDrake" },
            new[] { "SwordBlackmetal", "AtgeirBlackmetal", "AxeBlackMetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "HelmetPadded" },
            new[] { "SwordMistwalker", "THSwordKrom", "CrossbowArbalest", "ShieldCarapace", "ArmorCarapaceChest", "HelmetCarapace" },
            new[] { "SwordNiedhogg", "AxeBerzerkr", "BowAshlands", "ShieldFlametal", "ArmorFlametalChest", "HelmetFlametal" },
        };

        private static readonly Action<Container> SaveContainer = SafeAccess.Call<Action<Container>>(typeof(Container), "Save", Type.EmptyTypes);
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView = SafeAccess.FieldRef<WearNTear, ZNetView>("m_nview");
        /// <summary>
        /// Compared with the ZDO's prefab hash, so it must name the same prefab that Chest creates.
        /// </summary>
        private static readonly int ChestHash = "piece_chest_wood".GetStableHashCode();
    }
}
