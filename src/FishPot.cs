using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fishing pots. A crab pot set in the sea: while the sea content is on, it adds a small
    /// catch to its basket every so often, faster when baited, and stops when the basket is
    /// full. Its visible parts bob gently on the water.
    /// </summary>
    internal sealed class FishPot : MonoBehaviour
    {
        internal static readonly List<FishPot> All = new List<FishPot>();

        private const string TimeKey = "MP_pot_t";
        private static readonly int TimeHash = TimeKey.GetStableHashCode();
        private const double Interval = 900;

        private ZNetView _view;
        private Container _container;
        private readonly List<Transform> _parts = new List<Transform>();
        private readonly List<Vector3> _rest = new List<Vector3>();
        private float _phase;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            _phase = UnityEngine.Random.value * 6f;

            foreach (Transform child in transform)
            {
                if (child.GetComponentInChildren<Renderer>() != null
                    && child.GetComponent<Collider>() == null)
                {
                    _parts.Add(child);
                    _rest.Add(child.localPosition);
                }
            }

            All.Add(this);
            InvokeRepeating(nameof(Fill), 4f, 20f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            float bob = Mathf.Sin(Time.time * 1.3f + _phase) * 0.06f;
            for (int index = 0; index < _parts.Count; index++)
            {
                if (_parts[index] == null)
                {
                    continue;
                }
                Vector3 rest = _rest[index];
                _parts[index].localPosition = rest + new Vector3(
                    0f, bob / Mathf.Max(0.1f, transform.localScale.y), 0f);
            }
        }

        private void Fill()
        {
            try
            {
                if (_view == null || !_view.IsValid() || !_view.IsOwner()
                    || _container == null || ZNet.instance == null || !Fishing.SeaOn)
                {
                    return;
                }

                ZDO zdo = _view.GetZDO();
                double now = ZNet.instance.GetTimeSeconds();
                long stored = zdo.GetLong(TimeHash, 0);
                if (stored <= 0L)
                {
                    zdo.Set(TimeHash, (long)now);
                    return;
                }

                Inventory inventory = _container.GetInventory();
                if (inventory == null)
                {
                    return;
                }

                // A pot has no line in the water. What it holds depends on where it is set, and
                // bait brings catches up faster. Catches are capped so a long absence cannot
                // fill it all at once.
                double wait = Bait(inventory) != null ? Interval / 2 : Interval;
                int due = (int)((now - stored) / wait);
                if (due <= 0)
                {
                    return;
                }

                due = Mathf.Min(due, 6);
                for (int fish = 0; fish < due; fish++)
                {
                    ItemDrop.ItemData bait = Bait(inventory);
                    string catchPrefab = Catch();
                    GameObject item = ObjectDB.instance != null && catchPrefab != null
                        ? ObjectDB.instance.GetItemPrefab(catchPrefab) : null;
                    if (item == null || !inventory.CanAddItem(item, 1))
                    {
                        break;
                    }
                    inventory.AddItem(item, 1);
                    if (bait != null)
                    {
                        inventory.RemoveOneItem(bait);
                    }
                }

                zdo.Set(TimeHash, (long)now);
            }
            catch (Exception error)
            {
                Plugin.Detail("Fishing: a pot skipped a catch (" + error.Message + ").");
            }
        }

        private static ItemDrop.ItemData Bait(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (name.StartsWith("FishingBait", StringComparison.Ordinal)
                    || name == "MP_LegendLure")
                {
                    return item;
                }
            }
            return null;
        }

        private string Catch()
        {
            Vector3 at = transform.position;
            float depth = Fishing.Seabed(at);
            WorldGenerator world = WorldGenerator.instance;
            Heightmap.Biome biome = world != null
                ? world.GetBiome(at) : Heightmap.Biome.Ocean;
            bool open = biome == Heightmap.Biome.Ocean;

            // Chance decides what is in the basket. The site decides what the chance is made of:
            // sea plants, shellfish and ocean fish in open sea, the biome's own fish elsewhere,
            // lobster over deeper seabed.
            float roll = UnityEngine.Random.value;
            if (open && roll < 0.12f)
            {
                return "MP_Seaweed";
            }
            if (open && roll < 0.17f)
            {
                return "MP_Oyster";
            }
            if (roll < 0.27f)
            {
                if (open)
                {
                    return "Fish12";
                }
                FishKind fish = FishingKinds.Home(biome);
                return fish?.Prefab ?? "Fish1";
            }
            if (open && depth >= 6f)
            {
                return UnityEngine.Random.value < 0.6f ? "MP_Lobster" : "MP_Crab";
            }
            return "MP_Crab";
        }
    }
}
