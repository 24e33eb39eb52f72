/*
 * Builds a ward piece from a cloned wood torch and patches the torch's fireplace code so the ward
 * burns herbal tonics as fuel. Register builds the prefab once, and Apply keeps the piece's
 * enabled flag in step with the synced setting. Feeding, whether through the item-use or the
 * interact patch, goes through Feed. Feed stores the tonic kind as an int in the object's ZDO
 * under KindHash and adds fuel through the fireplace's own AddFuel RPC. Near then scans the wards
 * in All by kind, distance and the Burning flag: a calm ward stops nearby tames from reporting
 * hunger, and a repel ward replaces the AI of weak wild creatures with a flee call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class HerbWard
{
    internal static Synced<bool> Enabled;
    /// <summary>
    /// Needs the synced toggle to be set and true and herbalism to be on; a null Enabled counts as
    /// off.
    /// </summary>
    internal static bool On => Enabled is { Value: true } && Herbalism.On;

    internal const string PrefabName = "MP_HerbWard";

    /// <summary>
    /// ZDO key for the stored tonic kind; every read defaults to Calm when it is unset.
    /// </summary>
    internal static readonly int KindHash = "MP_HerbWardKind".GetStableHashCode();

    /// <summary>
    /// Kinds are indexes into Fuels, so the IndexOf result in KindOf is the kind itself:
    /// MP_TonicThistle sits at index 1, which is Warmth.
    /// </summary>
    internal const int Calm = 0, Warmth = 1, Repel = 2;
    internal const float Radius = 10f;
    /// <summary>
    /// Creatures with more health than this are never treated as pests by KeepPestsOff.
    /// </summary>
    private const float PestHealth = 60f;

    internal static readonly List<HerbWardSpot> All = [];
    private static readonly string[] Fuels = { "MP_TonicDandelion", "MP_TonicThistle", "MP_TonicHunter" };

    private static Piece _piece;
    private static bool _registered;

    /// <summary>
    /// Null when the lookup fails, and KeepPestsOff then leaves every creature's AI untouched.
    /// </summary>
    private static readonly Func<BaseAI, float, Vector3, bool> FleeCall = MakeFlee();

    // BaseAI.Flee is private, so grab the delegate directly instead of paying for a reflection call on every pest's AI update.
    private static Func<BaseAI, float, Vector3, bool> MakeFlee()
    {
        MethodInfo method = AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        if (method == null)
        {
            Plugin.Log.LogWarning("The game's flee call is missing, so the herb ward cannot chase pests off.");
        }

        // A null target with the virtual flag gives an open delegate whose first argument is the
        // BaseAI instance, so one delegate serves every creature.
        return method == null ? null : AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(method, null, true);
    }

    internal static void Register()
    {
        // Stops repeated calls from cloning the prefab again or subscribing Apply twice.
        if (_registered)
        {
            return;
        }

        // Set before the checks below, so a failed build is not retried on a later call.
        _registered = true;

        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_groundtorch_wood");
        Fireplace fire = prefab != null ? prefab.GetComponent<Fireplace>() : null;
        GameObject fuel = PrefabManager.Instance.GetPrefab("MP_TonicDandelion");
        // The ward relies on the torch's Fireplace for fuel handling and needs the dandelion tonic
        // as its base fuel item, so without either nothing is built.
        if (fire == null || fuel == null || fuel.GetComponent<ItemDrop>() == null)
        {
            Plugin.Log.LogWarning("Could not build the herb ward from the wood torch, so it will be unavailable.");
            return;
        }

        fire.m_name = Loc.Token("i56_ward");
        // The base fireplace knows only the dandelion tonic, while the other tonics are accepted
        // through the UseOnWard and InteractWard patches.
        fire.m_fuelItem = fuel.GetComponent<ItemDrop>();
        fire.m_startFuel = 0;
        fire.m_maxFuel = 6;
        // Six fuel at 600 seconds each gives at most an hour of burning from a full load.
        fire.m_secPerFuel = 600;
        fire.m_infiniteFuel = false;
        fire.m_canTurnOff = false;
        fire.m_canRefill = true;
        fire.m_igniteChance = 0f;
        fire.m_disableCoverCheck = true;
        fire.m_fireworkItemList = Array.Empty<Fireplace.FireworkItem>();

        Calmer(prefab);
        prefab.AddComponent<HerbWardSpot>();

        CustomPiece custom = new CustomPiece(prefab, false, new PieceConfig
        {
            Name = Loc.Token("i56_ward"),
            Description = Loc.Token("i56_ward_desc"),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = "MP_HerbTable",
            Requirements = new[]
            {
                new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
                new RequirementConfig { Item = "Resin", Amount = 2, Recover = true },
                new RequirementConfig { Item = "Dandelion", Amount = 5, Recover = false },
                new RequirementConfig { Item = "Thistle", Amount = 5, Recover = false }
            }
        });
        // _piece stays null if AddPiece fails, and Apply then does nothing.
        if (PieceManager.Instance.AddPiece(custom))
        {
            _piece = custom.Piece;
        }

        // Apply runs now and again whenever the synced config changes or pieces are registered.
        ConfigSync.Changed += Apply;
        PieceManager.OnPiecesRegistered += Apply;
        Apply();
    }

    // The cloned torch burns orange, so the flames, sparks and the light are all tinted green.
    private static void Calmer(GameObject prefab)
    {
        Color green = new(0.55f, 0.95f, 0.5f);
        foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            Color start = main.startColor.color;
            // Only the hue changes, and each system keeps its own alpha scaled by 0.8.
            main.startColor = new Color(green.r, green.g, green.b, start.a * 0.8f);
        }

        foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
        {
            light.color = green;
            light.intensity *= 0.6f; // a dimmer glow than the bare torch
        }
    }

    private static void Apply()
    {
        if (_piece != null)
        {
            _piece.m_enabled = On;
        }
    }

    private static int KindOf(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null)
        {
            return -1;
        }

        // Gives -1 for a null item, an item with no drop prefab, or a prefab name not in Fuels.
        return Array.IndexOf(Fuels, item.m_dropPrefab.name);
    }

    internal static string Word(int kind)
    {
        // Any other value, including -1, falls to the none text.
        return kind switch
        {
            Calm => Loc.T("i56_ward_calm"),
            Warmth => Loc.T("i56_ward_warm"),
            Repel => Loc.T("i56_ward_repel"),
            _ => Loc.T("i56_ward_none")
        };
    }

    private static bool Feed(Fireplace fire, Humanoid user, ItemDrop.ItemData item)
    {
        ZNetView netView = fire.GetComponent<ZNetView>();
        int kind = KindOf(item);
        // Fails on an invalid network view, a missing user, or an item that is not one of the
        // tonics.
        if (netView == null || !netView.IsValid() || user == null || kind < 0)
        {
            return false;
        }

        // Repel tonics are refused while LootTonic is off.
        if (kind == Repel && !LootTonic.On)
        {
            return false;
        }

        ZDO zdo = netView.GetZDO();
        if (!netView.IsOwner())
        {
            // Ownership is claimed before the ZDO writes below.
            netView.ClaimOwnership();
        }

        // Feeding a different tonic than the one still burning discards the remaining fuel rather than mixing kinds.
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        // An unset kind reads as Calm, so leftover fuel with no stored kind is treated as calm
        // fuel.
        if (zdo.GetInt(KindHash, Calm) != kind && fuel > 0f)
        {
            zdo.Set(ZDOVars.s_fuel, 0f);
            fuel = 0f;
        }

        // Fuel is rounded up before the check, so 5.2 counts as 6 and is full; returning true
        // reports the use as handled while keeping the tonic.
        if (Mathf.CeilToInt(fuel) >= fire.m_maxFuel)
        {
            ((Character)user).Message(MessageHud.MessageType.Center, Loc.T("i56_ward_full"));
            return true;
        }

        // The kind is written before the RPC so the stored kind matches the fuel being added.
        zdo.Set(KindHash, kind);
        user.GetInventory().RemoveItem(item, 1);
        // The tonic has already been removed locally, and this RPC is the step that adds the fuel.
        netView.InvokeRPC("RPC_AddFuel");
        ((Character)user).Message(MessageHud.MessageType.Center, Loc.T("i56_ward_fed", Word(kind)));
        return true;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
    private static bool UseOnWard(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // Fireplaces without HerbWardSpot run the game's own code unchanged.
        if (__instance == null || __instance.GetComponent<HerbWardSpot>() == null)
        {
            return true;
        }

        // A disabled ward yields false here, and the message below is skipped.
        __result = On && Feed(__instance, user, item);
        if (!__result && On)
        {
            // Tell the user what the ward takes instead of refusing silently.
            if (user != null)
            {
                ((Character)user).Message(MessageHud.MessageType.Center, Loc.T("i56_ward_wants"));
            }

            // After the message the use still counts as handled even though nothing was fed.
            __result = true;
        }

        // The original UseItem never runs for a ward.
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    private static bool InteractWard(Fireplace __instance, Humanoid user, bool hold, ref bool __result)
    {
        if (__instance == null || __instance.GetComponent<HerbWardSpot>() == null)
        {
            return true;
        }

        __result = false;
        // Holding the button, a disabled ward or a missing user does nothing, and the original
        // still does not run.
        if (hold || !On || user == null)
        {
            return false;
        }

        ZNetView netView = __instance.GetComponent<ZNetView>();
        int kind = netView != null && netView.IsValid() ? netView.GetZDO().GetInt(KindHash, Calm) : Calm;

        // The use button feeds a tonic from the inventory, preferring the kind the ward already holds.
        Inventory inv = user.GetInventory();
        ItemDrop.ItemData pick = null;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            int itemKind = KindOf(item);
            if (itemKind < 0 || (itemKind == Repel && !LootTonic.On))
            {
                continue;
            }

            // Example: the ward holds Warmth and the inventory lists a dandelion tonic and then a
            // thistle tonic; the dandelion becomes the fallback, then the thistle matches and ends
            // the loop.
            if (itemKind == kind)
            {
                pick = item;
                break;
            }

            pick ??= item;
        }

        if (pick == null)
        {
            ((Character)user).Message(MessageHud.MessageType.Center, Loc.T("i56_ward_wants"));
            return false;
        }

        // Feed may still stop at the full message and feed nothing.
        __result = Feed(__instance, user, pick);
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
    private static bool HoverWard(Fireplace __instance, ref string __result)
    {
        HerbWardSpot ward = __instance != null ? __instance.GetComponent<HerbWardSpot>() : null;
        if (ward == null)
        {
            return true;
        }

        ZNetView netView = ward.View;
        if (netView == null || !netView.IsValid())
        {
            // With no valid view the hover text is empty.
            __result = "";
            return false;
        }

        float fuel = netView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        int kind = netView.GetZDO().GetInt(KindHash, Calm);
        // The kind shows as none once fuel reaches zero, because the stored kind stays in the ZDO
        // after the fuel burns out; fuel is shown rounded up out of the maximum.
        string hover = Loc.T("i56_ward") + "\n" + Loc.T("i56_ward_hover", fuel > 0f ? Word(kind) : Loc.T("i56_ward_none"), Mathf.CeilToInt(fuel), (int)__instance.m_maxFuel);
        hover += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("i56_ward_add");
        hover += "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_useitem";
        // Localize resolves the $KEY_ and $piece tokens into text.
        __result = Localization.instance.Localize(hover);
        return false;
    }

    private static HerbWardSpot Near(Vector3 point, int kind, float extra)
    {
        // A linear scan that returns the first match in range, which need not be the nearest ward.
        for (int i = 0; i < All.Count; i++)
        {
            HerbWardSpot spot = All[i];
            // Destroyed wards compare equal to null and are skipped.
            if (spot == null || !spot.Burning || spot.Kind != kind)
            {
                continue;
            }

            // Example: with extra 6 the reach is 16, compared squared against 256 to avoid a
            // square root.
            float reach = Radius + extra;
            if ((spot.transform.position - point).sqrMagnitude < reach * reach)
            {
                return spot;
            }
        }

        return null;
    }

    // A burning calm ward keeps nearby tamed creatures from counting as hungry.
    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    private static void CalmTames(Tameable __instance, ref bool __result)
    {
        // Only overrides a hungry result, and the cheap checks run before the scan.
        if (__result && All.Count > 0 && __instance != null && On && Near(__instance.transform.position, Calm, 0f) != null)
        {
            __result = false;
        }
    }

    // A burning repel ward makes weak, untamed creatures outside the player faction flee from it instead of running their usual AI.
    [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static bool KeepPestsOff(MonsterAI __instance, float dt, ref bool __result)
    {
        if (All.Count == 0 || __instance == null || !On)
        {
            return true;
        }

        Character beast = __instance.GetComponent<Character>();
        // Example: a creature with 60 health counts as a pest, while one with 61 does not.
        if (beast == null || beast.IsTamed() || beast.IsBoss() || beast.IsPlayer() || beast.m_health > PestHealth || beast.m_faction == Character.Faction.Players)
        {
            return true;
        }

        // Repel reaches 16 units, farther than Radius, so creatures are caught before they enter
        // the ward's radius.
        HerbWardSpot ward = Near(beast.transform.position, Repel, 6f);
        if (ward == null || FleeCall == null)
        {
            return true;
        }

        FleeCall(__instance, dt, ward.transform.position);
        // Returning false skips the creature's own UpdateAI for this call, with a result of true.
        __result = true;
        return false;
    }
}
