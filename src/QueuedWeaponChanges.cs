using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class QueuedWeaponChanges
{
    internal static Synced<bool> Enabled;
    internal static Synced<float> Window;

    // Reached this way so it keeps working across game updates.
    private static readonly Action<Player, ItemDrop.ItemData> QueueEquip =
        SafeAccess.Call<Action<Player, ItemDrop.ItemData>>(typeof(Player), "QueueEquipAction", typeof(ItemDrop.ItemData));
    private static readonly Action<Player, ItemDrop.ItemData> QueueUnequip =
        SafeAccess.Call<Action<Player, ItemDrop.ItemData>>(typeof(Player), "QueueUnequipAction", typeof(ItemDrop.ItemData));

    internal static bool On
    {
        // All three must be present; if either queue method cannot be reached the feature stays
        // off even when enabled.
        get { return Enabled != null && QueueEquip != null && QueueUnequip != null && Enabled.Value; }
    }

    private static float Wait
    {
        // Unset falls back to one second; any set value is held between 0.1 and 5 seconds.
        get { return Window == null ? 1f : Mathf.Clamp(Window.Value, 0.1f, 5f); }
    }

    private static readonly List<Wish> Waiting = new List<Wish>();
    private static bool _failed;

    private sealed class Wish
    {
        internal ItemDrop.ItemData Item;
        internal float At;
    }

    // The game ignores a press while you are still finishing a swing. Remember it instead
    // and do it when the attack ends.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    private static void KeepThePress(Player __instance, ItemDrop.ItemData item)
    {
        try
        {
            if (!On || __instance == null || __instance != Player.m_localPlayer || item == null || item.m_shared == null) return;
            // Items the lantern belt takes are left to it and never queued here.
            if (LanternBelt.Takes(__instance, item)) return;

            // Only a press made mid-attack is queued; at any other time the game's own handling is
            // left alone.
            if (!item.IsEquipable() || __instance.IsDead() || !__instance.InAttack()) return;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item)) return;

            // A broken item that is not worn cannot be put on, so there is nothing to queue.
            if (item.m_shared.m_useDurability && item.m_durability <= 0f && !__instance.IsItemEquiped(item)) return;

            // A worn item queues an unequip and anything else queues an equip, so the queued
            // action matches what the press would have done.
            if (__instance.IsItemEquiped(item)) QueueUnequip(__instance, item);
            else QueueEquip(__instance, item);

            Remember(item);
        }
        catch (Exception ex) { Trip(ex); }
    }

    // A press still waiting after the window is taken back out of the queue rather than
    // carried out later.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
    private static void DropStalePress(Player __instance)
    {
        try
        {
            if (Waiting.Count == 0 || __instance == null || __instance != Player.m_localPlayer) return;
            // Once the swing is over, dead, or the feature is off, the pending entries are
            // forgotten without touching the game's queue.
            if (!On || __instance.IsDead() || !__instance.InAttack()) { Waiting.Clear(); return; }

            float limit = Wait;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                // With a 1 second window, a press at 10.0 is kept through 11.0 and removed on the
                // first check after.
                if (Time.time - Waiting[i].At <= limit) continue;
                __instance.RemoveEquipAction(Waiting[i].Item);
                Waiting.RemoveAt(i);
            }
        }
        catch (Exception ex) { Trip(ex); }
    }

    // A second press on the same item forgets the first; otherwise note when it was made.
    private static void Remember(ItemDrop.ItemData item)
    {
        for (int i = Waiting.Count - 1; i >= 0; i--)
        {
            // Only the first match is removed and nothing is added, so a second press clears the
            // record instead of adding a second one.
            if (ReferenceEquals(Waiting[i].Item, item)) { Waiting.RemoveAt(i); return; }
        }
        Waiting.Add(new Wish { Item = item, At = Time.time });
    }

    private static void Trip(Exception ex)
    {
        // Errors after the first are swallowed silently; unlike the HUD parts, the patches keep
        // running.
        if (_failed) return;
        _failed = true;
        Plugin.Log.LogError("Queued weapon changes tripped up. The game carries on, and this is only logged once. " + ex);
    }
}
