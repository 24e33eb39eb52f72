// What the gardener companions know of the game's crops: which sapling each crop grows from, what seed it costs, and the seed in
// the bag and the chests around the garden.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CompanionFarm
    {
        private sealed class Sowing
        {
            public GameObject Sapling;
            public string Seed;
            public int Amount;
        }

        // By the grown crop's prefab name; built again for each new scene.
        private static readonly Dictionary<string, Sowing> ByCrop = new Dictionary<string, Sowing>(StringComparer.Ordinal);
        // The shared names of what the field crops give.
        private static readonly HashSet<string> Produce = new HashSet<string>(StringComparer.Ordinal);
        private static ZNetScene _mappedFrom;

        // The prefab an object was made from, its clone suffix taken off.
        internal static string PrefabOf(GameObject thing)
        {
            return thing != null ? Utils.GetPrefabName(thing) : "";
        }

        // Every sapling piece of the game and what it grows into: the first resource of the sapling is its seed.
        internal static void MapSaplings()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene == _mappedFrom)
            {
                return;
            }
            _mappedFrom = scene;
            ByCrop.Clear();
            Produce.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (plant == null || piece == null || plant.m_grownPrefabs == null)
                {
                    continue;
                }
                Piece.Requirement first = piece.m_resources != null && piece.m_resources.Length > 0 ? piece.m_resources[0] : null;
                string seed = first?.m_resItem?.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(seed))
                {
                    continue;
                }
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    Pickable crop = grown != null ? grown.GetComponent<Pickable>() : null;
                    // Trees and other plants that grow into something not picked are no field crops.
                    if (crop == null || ByCrop.ContainsKey(grown.name))
                    {
                        continue;
                    }
                    ByCrop[grown.name] = new Sowing { Sapling = prefab, Seed = seed, Amount = Mathf.Max(1, first.m_amount) };
                    string gives = crop.m_itemPrefab != null ? crop.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                    if (!string.IsNullOrEmpty(gives))
                    {
                        Produce.Add(gives);
                    }
                }
            }
        }

        internal static bool IsFieldCrop(Pickable pickable)
        {
            return pickable != null && ByCrop.ContainsKey(PrefabOf(pickable.gameObject));
        }

        internal static bool SaplingFor(string grown, out GameObject sapling, out string seed, out int amountPer)
        {
            Sowing sowing;
            if (!string.IsNullOrEmpty(grown) && ByCrop.TryGetValue(grown, out sowing) && sowing.Sapling != null)
            {
                sapling = sowing.Sapling;
                seed = sowing.Seed;
                amountPer = sowing.Amount;
                return true;
            }
            sapling = null;
            seed = null;
            amountPer = 0;
            return false;
        }

        // A crop whose pick is its own seed, as barley and flax are.
        internal static bool SeedCrop(Pickable pickable)
        {
            GameObject sapling;
            string seed;
            int amount;
            if (pickable == null || pickable.m_itemPrefab == null || !SaplingFor(PrefabOf(pickable.gameObject), out sapling, out seed, out amount))
            {
                return false;
            }
            ItemDrop drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData.m_shared.m_name == seed;
        }

        internal static bool IsProduce(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && Produce.Contains(item.m_shared.m_name);
        }

        // Seed by its shared name in the bag and in the chests around the garden that machines may draw from (none locked);
        // with "Gardeners plant only chest seeds" the bag's seed is left out.
        internal static int Seeds(Container bag, Vector3 at, string seed)
        {
            if (string.IsNullOrEmpty(seed))
            {
                return 0;
            }
            int count = 0;
            Inventory own = bag != null && !CompanionOptions.ChestSeedsOnly ? bag.GetInventory() : null;
            if (own != null)
            {
                count += own.CountItems(seed);
            }
            foreach (Container chest in CysaRa.Nearby.ForMachines(at, CompanionGarden.Radius))
            {
                if (chest != null && chest != bag && chest.GetInventory() != null)
                {
                    count += chest.GetInventory().CountItems(seed);
                }
            }
            return count;
        }

        // Takes the seed from the bag first, then from the chests Seeds counts; the bag only where Seeds counts it.
        internal static void PaySeeds(Container bag, Vector3 at, string seed, int amount)
        {
            if (string.IsNullOrEmpty(seed) || amount <= 0)
            {
                return;
            }
            int left = amount;
            Inventory own = bag != null && !CompanionOptions.ChestSeedsOnly ? bag.GetInventory() : null;
            if (own != null)
            {
                int take = Mathf.Min(left, own.CountItems(seed));
                if (take > 0)
                {
                    own.RemoveItem(seed, take);
                    left -= take;
                }
            }
            foreach (Container chest in CysaRa.Nearby.ForMachines(at, CompanionGarden.Radius))
            {
                if (left <= 0)
                {
                    break;
                }
                Inventory stock = chest != null && chest != bag ? chest.GetInventory() : null;
                if (stock == null)
                {
                    continue;
                }
                int take = Mathf.Min(left, stock.CountItems(seed));
                if (take > 0)
                {
                    stock.RemoveItem(seed, take);
                    left -= take;
                }
            }
        }
    }
}
