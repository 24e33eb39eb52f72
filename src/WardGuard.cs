using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Keeps outsiders from using what stands inside a ward they have not signed.
//
// Vanilla already checks ward access for building and damaging pieces. This
// adds the same check to portals, stations, beds, crops, ships and carts,
// each behind its own setting, and only ever stops the local player.
// Monster damage to pieces inside an active ward can also be scaled down.

[HarmonyPatch]
internal static class WardGuard
{
    internal static Synced<bool> Portals;
    internal static Synced<bool> Stations;
    internal static Synced<bool> Crops;
    internal static Synced<bool> Rides;

    // The share of a monster's damage that still lands on a piece inside an
    // active ward. The pieces still fall, just slower.
    internal static Synced<float> MonsterDamage;
    private static bool Is(Synced<bool> setting) => setting != null && setting.Value;

    private static float MonsterShare
    {
        get
        {
            if (MonsterDamage == null) return 1f;
            return Mathf.Clamp01(MonsterDamage.Value);
        }
    }

    private static readonly AccessTools.FieldRef<List<PrivateArea>> AllAreas =
        SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");

    // PrivateArea's own network view, which decides whether that ward is live.
    // Private in vanilla, read the same way WardSpawns reads it.
    private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> AreaView =
        SafeAccess.FieldRef<PrivateArea, ZNetView>("m_nview");

    // True when the player is not allowed to do this thing here, and says so -
    // the same sentence the engine uses when a piece will not take damage,
    // rather than a bespoke one.
    internal static bool Blocked(Component thing, Humanoid user)
    {
        // Only the local player is ever stopped; other players, and calls with no user, pass
        // through so each client judges its own player.
        if (thing == null || user == null || user != Player.m_localPlayer) return false;

        var player = (Player)user;

        // Their own things are always theirs to use.
        var owned = thing.GetComponentInParent<Piece>();
        // A creator ID of 0 means no recorded builder, so it must not match a player whose ID is
        // also 0.
        if (owned != null && owned.GetCreator() != 0L && owned.GetCreator() == player.GetPlayerID())
            return false;

        // Anyone who has signed the wards here is let in. Everyone else is not,
        // which is private area exactly.
        if (PrivateArea.CheckAccess(thing.transform.position))
            return false;

        // The vanilla localisation key, so the text matches what the engine shows when a piece
        // refuses damage.
        player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
        return true;
    }

    // Any warded place actually holding its radius right now.
    internal static bool InsideActiveWard(Vector3 point)
    {
        var areas = AllAreas != null ? AllAreas() : null;
        if (areas == null) return false;

        foreach (var area in areas)
        {
            // Only player wards count; a ward whose view is gone or whose enabled flag is off
            // holds no radius.
            if (area == null || area.m_ownerFaction != Character.Faction.Players) continue;

            var view = AreaView != null ? AreaView(area) : null;
            if (view == null || !view.IsValid()) continue;
            if (!view.GetZDO().GetBool(ZDOVars.s_enabled, false)) continue;

            // Distance is measured flat on XZ, so height above or below the ward does not matter.
            if (Utils.DistanceXZ(area.transform.position, point) < area.m_radius)
                return true;
        }

        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static bool PortalIn(TeleportWorld __instance, Player player)
        => !Is(Portals) || !Blocked(__instance, player);

    [HarmonyPrefix, HarmonyPatch(typeof(PortalPicker), nameof(PortalPicker.Open))]
    private static bool PickerIn(TeleportWorld portal)
    {
        if (!Is(Portals)) return true;
        return !Blocked(portal, Player.m_localPlayer);
    }

    // Only the switches that belong to smelters and cooking stations are
    // checked; every other switch is left exactly as it is.
    [HarmonyPrefix, HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    private static bool StationSwitch(Switch __instance, Humanoid character, bool hold, ref bool __result)
    {
        // Held interactions pass through, so only a single press is judged.
        if (hold || !Is(Stations) || !IsStationSwitch(__instance)) return true;
        if (!Blocked(__instance, character)) return true;

        // Reporting the interaction as handled keeps the game from trying anything else for this
        // press.
        __result = true;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Switch), nameof(Switch.UseItem))]
    private static bool StationSwitchItem(Switch __instance, Humanoid user, ref bool __result)
    {
        if (!Is(Stations) || !IsStationSwitch(__instance)) return true;
        if (!Blocked(__instance, user)) return true;

        __result = true;
        return false;
    }

    private static bool IsStationSwitch(Switch sw)
    {
        if (sw == null) return false;
        return sw.GetComponentInParent<Smelter>() != null
            || sw.GetComponentInParent<CookingStation>() != null;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
    private static bool CookingTake(CookingStation __instance, Humanoid user, bool hold, ref bool __result)
    {
        if (hold || !Is(Stations) || !Blocked(__instance, user)) return true;
        __result = true;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UseItem))]
    private static bool CookingAdd(CookingStation __instance, Humanoid user, ref bool __result)
    {
        if (!Is(Stations) || !Blocked(__instance, user)) return true;
        __result = true;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    private static bool CraftingUse(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
    {
        if (repeat || !Is(Stations) || !Blocked(__instance, user)) return true;
        __result = true;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    private static bool BedUse(Bed __instance, Humanoid human, bool repeat, ref bool __result)
    {
        if (repeat || !Is(Stations) || !Blocked(__instance, human)) return true;
        __result = true;
        return false;
    }

    // Stops picking an unpicked crop in a ward the player has not signed.
    // Runs at First priority so it comes before other prefixes.
    [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact)), HarmonyPriority(Priority.First)]
    private static bool CropPick(Pickable __instance, Humanoid character, ref bool __result)
    {
        // Already picked crops fall through to vanilla, so the check only guards an actual
        // harvest.
        if (!Is(Crops) || __instance == null || __instance.GetPicked()) return true;
        if (!Blocked(__instance, character)) return true;

        // Unlike the other guards this reports the pick as not done.
        __result = false;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    private static bool ShipSteer(ShipControlls __instance, Humanoid character, bool repeat, ref bool __result)
    {
        if (repeat || !Is(Rides) || !Blocked(__instance, character)) return true;
        __result = true;
        return false;
    }

    // Attaching to a cart.
    [HarmonyPrefix, HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
    private static bool CartHitch(Vagon __instance, Humanoid character, bool hold, ref bool __result)
    {
        if (hold || !Is(Rides) || !Blocked(__instance, character)) return true;
        __result = true;
        return false;
    }

    // Damage a monster puts through a warded piece, scaled rather than
    // refused: slowed, not barred. Taken on the receiving side so it holds
    // wherever the swing came from. One compare and out when it is 100%.
    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static void SoftenMonsterHits(WearNTear __instance, HitData hit)
    {
        try
        {
            float share = MonsterShare;
            // At 0.999 or above the share is treated as full damage and nothing else is looked at.
            if (share >= 0.999f || hit == null || __instance == null) return;

            var attacker = hit.GetAttacker();
            // Players, tamed creatures and player-faction attackers are never scaled; only hostile
            // monsters are slowed.
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return;
            if (attacker.GetFaction() == Character.Faction.Players) return;
            if (!InsideActiveWard(__instance.transform.position)) return;

            // With a share of 0.25, a 200 damage hit lands as 50.
            hit.ApplyModifier(share);
        }
        catch (Exception ex)
        {
            // Any failure here leaves the hit unscaled rather than breaking the damage call.
            Plugin.Log.LogDebug("Could not soften a monster hit on a warded piece: " + ex.Message);
        }
    }
}
