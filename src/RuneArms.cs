using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The hull arms: two craftable pieces fitted to a ship at its helm. The Vatnsmunnr
/// sprays, the Skotbelgr fires a rock. This holds their items, gates, keys and the
/// patches that drive them.
/// </summary>
[HarmonyPatch]
internal static class RuneArms
{
    internal static Synced<bool> Water;
    internal static Synced<bool> Cannon;
    internal static Synced<bool> Buildings;

    /// <summary>
    /// Keys for spraying and shooting.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> SprayKey;
    internal static ConfigEntry<KeyboardShortcut> ShootKey;

    internal static int Shots;

    internal static bool WaterOn
    {
        // The arms also need the device and battery features on; a missing synced value counts as
        // off.
        get { return RuneDevices.On && DeviceBattery.On && Water != null && Water.Value; }
    }

    internal static bool CannonOn
    {
        get { return RuneDevices.On && DeviceBattery.On && Cannon != null && Cannon.Value; }
    }

    internal static bool HitsBuildings
    {
        get { return Buildings != null && Buildings.Value; }
    }

    private static Recipe _waterRecipe;
    private static Recipe _cannonRecipe;

    internal const string WaterItem = "MP_Rune_Vatnsmunnr";
    internal const string CannonItem = "MP_Rune_Skotbelgr";

    internal static void Register()
    {
        _waterRecipe = RuneDevices.AddItem(WaterItem, "BarrelRings", "rune_water_name", "rune_water_desc",
            1, new[]
            {
                new RequirementConfig { Item = "Bronze", Amount = 2 },
                new RequirementConfig { Item = "LeatherScraps", Amount = 4 },
                new RequirementConfig { Item = "FineWood", Amount = 4 },
            }, Tune);
        _cannonRecipe = RuneDevices.AddItem(CannonItem, "Iron", "rune_cannon_name", "rune_cannon_desc",
            2, new[]
            {
                new RequirementConfig { Item = "Iron", Amount = 6 },
                new RequirementConfig { Item = "Stone", Amount = 10 },
                new RequirementConfig { Item = "SurtlingCore", Amount = 2 },
                new RequirementConfig { Item = "FineWood", Amount = 4 },
            }, Tune);
        RuneWater.RegisterPiece();
        RuneEmit.Register();
        Gate();
    }

    private static void Tune(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        // A stack size of one means each arm is its own item in the inventory.
        shared.m_maxStackSize = 1;
        shared.m_weight = 6f;
        shared.m_value = 0;
        shared.m_teleportable = true;
    }

    internal static void Gate()
    {
        if (_waterRecipe != null)
        {
            _waterRecipe.m_enabled = WaterOn && BossGates.Beaten(WaterGate);
        }
        if (_cannonRecipe != null)
        {
            _cannonRecipe.m_enabled = CannonOn && BossGates.Beaten(CannonGate);
        }
        RuneEmit.Gate();
    }

    private const string WaterGate = "defeated_bonemass";
    private const string CannonGate = "defeated_bonemass";

    internal static bool FeatureOn(int kind)
    {
        // Kinds 6 and 7 are the sprayer and cannon; any other arm kind defers to RuneEmit.
        if (kind == 6)
        {
            return WaterOn;
        }
        if (kind == 7)
        {
            return CannonOn;
        }
        return RuneEmitMath.IsArm(kind) && RuneEmit.On;
    }

    internal static string ItemFor(int kind)
    {
        if (kind == 6)
        {
            return WaterItem;
        }
        if (kind == 7)
        {
            return CannonItem;
        }
        return RuneEmit.ItemFor(kind);
    }

    internal static int KindOf(ItemDrop.ItemData item)
    {
        if (RuneDevices.Is(item, WaterItem))
        {
            return 6;
        }
        if (RuneDevices.Is(item, CannonItem))
        {
            return 7;
        }
        return RuneEmit.KindOf(item);
    }

    /// <summary>Port, starboard or bow.</summary>
    internal static string SlotWord(int slot)
    {
        if (slot == 2)
        {
            return Loc.T("rune_arm_port");
        }
        if (slot == 3)
        {
            return Loc.T("rune_arm_starboard");
        }
        return Loc.T("rune_arm_bow");
    }

    /// <summary>Yaw of a forward vector, for loosing the shot along where the player looks.</summary>
    internal static float Yaw(Vector3 way)
    {
        return Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
    }

    internal static Vector3 Look(Player player)
    {
        if (GameCamera.instance != null)
        {
            return GameCamera.instance.transform.forward;
        }
        return player != null ? player.transform.forward : Vector3.forward;
    }

    /// <summary>Handles a reply for the local player: refunds, a returned shot, and the message.</summary>
    internal static void Answer(RuneDeck deck, string key, int op, int back, int number, float units)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // A refused fit hands the piece back.
        if (back > 0 && op == 16)
        {
            string refund = ItemFor(RuneArmsMath.KindOf(back));
            if (refund != null)
            {
                player.GetInventory().AddItem(refund, 1, 1, 0, 0L, "");
            }
        }
        // A refused launch hands the ball back.
        else if (back > 0 && op == 18)
        {
            RuneArm arm = deck != null ? deck.GetComponent<RuneArm>() : null;
            if (arm != null)
            {
                arm.Shoot(player, back - 1);
            }
        }
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        // An accepted fit names the slot word; every other reply passes the number straight in.
        string text = op == 16 && back == 0
            ? Loc.T(key, SlotWord(number))
            : Loc.T(key, number);
        player.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>Said once for a missing prefab, or the log fills every time someone fires.</summary>
    private static bool _saidRock;

    /// <summary>
    /// The rock the Skotbelgr throws: the troll's, with the greydwarf's as the fallback.
    /// Found at fire time so a prefab registered late still counts.
    /// </summary>
    internal const string Rock = "troll_throw_projectile";
    internal const string SmallRock = "Greydwarf_throw_projectile";

    internal static GameObject RockPrefab()
    {
        // The troll rock is tried first, then the greydwarf one.
        GameObject prefab = ZNetScene.instance != null
            ? (ZNetScene.instance.GetPrefab(Rock) ?? ZNetScene.instance.GetPrefab(SmallRock))
            : null;
        if (prefab == null && !_saidRock)
        {
            _saidRock = true;
            Plugin.Log.LogWarning("Rune devices could not find troll_throw_projectile or Greydwarf_throw_projectile, so the Skotbelgr cannot fire this session. Said once.");
        }
        return prefab;
    }

    /// <summary>
    /// Next time the recipe gates are refreshed; the keys are polled every frame.
    /// </summary>
    private static float _nextGate;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void Listen(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        if (Time.time >= _nextGate)
        {
            // Recipe gates are refreshed every two seconds, so a boss kill or config change shows
            // up without a restart.
            _nextGate = Time.time + 2f;
            Gate();
        }
        if (!RuneDevices.On || !RuneDevices.Free(__instance))
        {
            return;
        }
        bool spray = WaterOn && RuneDevices.KeySet(SprayKey) && Shortcuts.Down(SprayKey.Value);
        bool shot = CannonOn && RuneDevices.KeySet(ShootKey) && Shortcuts.Down(ShootKey.Value);
        // Lamps share the spray key, so one press may drive both.
        bool lamps = RuneEmit.On && RuneDevices.KeySet(SprayKey) && Shortcuts.Down(SprayKey.Value);
        if (!spray && !shot && !lamps)
        {
            return;
        }
        Ship ship = __instance.GetControlledShip();
        RuneArm arm = ship != null ? ship.GetComponent<RuneArm>() : null;
        if (arm == null)
        {
            return;
        }
        if (spray && RuneArmsMath.Count(arm.Kinds, 6) > 0)
        {
            arm.AskSpray(__instance);
        }
        // With lamp arms fitted, the spray key asks for lamps; otherwise a spray is still asked
        // even with no sprayer, so the ship can send its own reply.
        if (lamps && RuneEmitMath.Count(arm.Kinds) > 0)
        {
            arm.AskEmit(__instance);
        }
        else if (spray && RuneArmsMath.Count(arm.Kinds, 6) == 0)
        {
            arm.AskSpray(__instance);
        }
        if (shot)
        {
            arm.AskShoot(__instance, Yaw(Look(__instance)));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Ship), "Awake")]
    private static void Fit(Ship __instance)
    {
        // A ship without a ZDO has no shared state to hold arms, so none is added.
        if (__instance == null || __instance.GetComponent<RuneArm>() != null)
        {
            return;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || view.GetZDO() == null)
        {
            return;
        }
        __instance.gameObject.AddComponent<RuneArm>().Setup(__instance);
    }

    /// <summary>
    /// An arm item used on the helm is fitted to the ship, unless something earlier
    /// already handled the use.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.UseItem))]
    private static void UseOnHelm(ShipControlls __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // A use the game already accepted is left as it is.
        if (__result || !RuneDevices.On || __instance == null || __instance.m_ship == null)
        {
            return;
        }
        int kind = KindOf(item);
        Player player = user as Player;
        RuneArm arm = __instance.m_ship.GetComponent<RuneArm>();
        if (kind != 0 && player != null && player == Player.m_localPlayer && arm != null)
        {
            __result = arm.AskFit(player, item, kind);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    private static void Hover(ShipControlls __instance, ref string __result)
    {
        if (!RuneDevices.On || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result))
        {
            return;
        }
        RuneArm arm = __instance.m_ship.GetComponent<RuneArm>();
        if (arm != null)
        {
            // Lines are added only to existing text, so an empty hover stays empty.
            __result = __result + arm.HoverLines();
        }
    }

    /// <summary>
    /// Marks the landing of one of our rocks while it may not hurt buildings.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static void ShotLands(Projectile __instance, out bool __state)
    {
        // The flag travels in state so the finalizer lowers the counter only for a raise made
        // here.
        __state = __instance != null && !HitsBuildings && __instance.GetComponent<RuneShot>() != null;
        if (__state)
        {
            _landing++;
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static Exception ShotLanded(Exception __exception, bool __state)
    {
        // The finalizer runs even when OnHit throws, so the counter never stays raised and blocks
        // all building damage.
        if (__state && _landing > 0)
        {
            _landing--;
        }
        return __exception;
    }

    /// <summary>
    /// How many of our rocks are landing right now; while any are, building damage is skipped.
    /// </summary>
    private static int _landing;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    private static bool SpareBuildings()
    {
        // While any of our rocks is landing, every WearNTear damage call in that span is skipped,
        // not only the rock's.
        return _landing <= 0;
    }
}

/// <summary>Marks a rock we fired, so the gate can tell it from one the world threw.</summary>
internal sealed class RuneShot : MonoBehaviour
{
}
