using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// After a summoned Kraken dies, what it held comes up in two floating crates beside where it fell. The first crate is filled before the second, and whatever fits in neither is left floating at the spot.
/// </summary>
internal sealed class KrakenSpoils : MonoBehaviour
{
    internal List<KeyValuePair<GameObject, int>> Loot = new List<KeyValuePair<GameObject, int>>();
    internal Vector3 At;
    internal int Seed;
    internal Vector3 Side = Vector3.right;

    private static readonly List<KrakenSpoils> Waiting = new List<KrakenSpoils>();
    private float _when;
    private bool _packed;

    private void Start()
    {
        // The thing has to be gone before the crates come up.
        _when = Time.time + 6f + 1.5f;
        // Listed here so that a shutdown before the delay runs out can still pack this set.
        Waiting.Add(this);
    }

    private void OnDestroy()
    {
        Waiting.Remove(this);
    }

    private void Update()
    {
        if (Time.time < _when)
        {
            return;
        }

        PackOnce();
        Destroy(gameObject);
    }

    private void PackOnce()
    {
        if (_packed)
        {
            return;
        }

        // Marked before packing, so a set that throws partway is never packed a second time by the
        // shutdown pass.
        _packed = true;
        try
        {
            Pack();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Kraken's spoils could not be packed into crates. " + e.Message);
        }
    }

    /// <summary>
    /// Packs every set still waiting, so that none is lost when the world closes before its time comes.
    /// </summary>
    internal static void PackAll()
    {
        // Iterates a copy, because packing can lead to destruction and so to removal from the list
        // during the loop.
        foreach (KrakenSpoils spoils in Waiting.ToArray())
        {
            if (spoils != null)
            {
                spoils.PackOnce();
            }
        }
    }

    private void Pack()
    {
        if (ZNetScene.instance == null)
        {
            return;
        }

        Vector3 at = At;
        // The crates float 0.6 above the water at that point, whatever height the death was
        // recorded at.
        at.y = LivingWater.Water(at) + 0.6f;

        Inventory a = Crate(at + Side * 3f);
        Inventory b = Crate(at - Side * 3f);
        int spilled = 0;

        foreach (KeyValuePair<GameObject, int> line in Loot)
        {
            if (line.Key == null)
            {
                continue;
            }

            int left = line.Value;
            ItemDrop one = line.Key.GetComponent<ItemDrop>();
            // A max stack of zero or less is treated as 1, so the loop below always makes
            // progress.
            int stack = one != null ? Mathf.Max(1, one.m_itemData.m_shared.m_maxStackSize) : 1;

            while (left > 0)
            {
                int take = Mathf.Min(left, stack);
                // The first crate takes what it can and the second the rest; what fits in neither is left floating rather than lost.
                bool fit = (a != null && a.AddItem(line.Key, take)) || (b != null && b.AddItem(line.Key, take));
                if (!fit)
                {
                    // The whole remainder counts as spilled and is spawned in stacks no larger
                    // than the max stack, so none of it is lost.
                    spilled += left;
                    while (left > 0)
                    {
                        int part = Mathf.Min(left, stack);
                        GameObject dropped = Instantiate(line.Key, at + Vector3.up, Quaternion.identity);
                        ItemDrop drop = dropped.GetComponent<ItemDrop>();
                        if (drop != null)
                        {
                            drop.SetStack(part);
                        }

                        left -= part;
                    }

                    break;
                }

                left -= take;
            }
        }

        if (b != null)
        {
            // Seeded from the set, so the extra fill of the second crate is the same every time
            // for the same seed.
            LivingWater.Fill(b, 3, 4, new System.Random(Seed));
        }

        SeaFx.Bulge(at, 6f, 2f);
        LivingWater.Sound("sfx_prespawn_fader", at, 0.5f);
        Plugin.Log.LogInfo("The Kraken's spoils came up in two floating crates" + (spilled > 0 ? ", " + spilled + " thing(s) that did not fit float beside them" : "") + ".");
    }

    private static Inventory Crate(Vector3 at)
    {
        GameObject made = LivingWater.Spawn("CargoCrate", at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Container crate = made != null ? made.GetComponent<Container>() : null;
        return crate != null ? crate.GetInventory() : null;
    }
}

/// <summary>
/// Packs any spoils still waiting when the game shuts down.
/// </summary>
[HarmonyPatch]
internal static class KrakenSpoilsPatches
{
    /// <summary>
    /// A prefix, so the spoils are placed while the scene still exists to spawn into.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static void PackBeforeLeaving()
    {
        try
        {
            KrakenSpoils.PackAll();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Kraken's spoils could not be packed before leaving. " + e.Message);
        }
    }
}
