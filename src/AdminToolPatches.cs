/*
 * Hooks the game's terminal, chat, minimap and character methods with Harmony so admin features
 * run through AdminTools. Terminal setup registers the commands, the command prefix gets the first
 * look at typed text, and the cheat check is widened for remote admins. God-mode extras spare the
 * local player stamina, eitr and stagger. Chat lines on the custom platform are shown only when
 * they come from the server. Map clicks and fog changes are passed to AdminTools, and an
 * item-stand command plus a spacing rule for altars sit alongside.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class AdminToolPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.IsCheatsEnabled))]
    private static void RemoteAdminCheats(ref bool __result)
    {
        // This only ever lifts a false result to true; it never turns cheats off.
        if (!__result && AdminTools.CheatsForRemoteAdmin())
            __result = true;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    private static bool OurCommands(Terminal __instance, string text)
    {
        // A Harmony prefix that returns false skips the original, so whatever FromTerminal returns
        // decides whether the game's own command handling still runs.
        return AdminTools.FromTerminal(__instance, text);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static void AddCommands()
    {
        // The exception is caught so a registration failure only logs a warning and the terminal
        // still starts.
        try { AdminTools.RegisterConsole(); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not add the admin console commands: " + exception.Message);
        }
    }

    private static bool Extras(Character who)
    {
        // All of these must hold: the character is the local player, the config entry exists and
        // is on, it is in god mode, and admin is available.
        return who != null && who == Player.m_localPlayer
            && Plugin.GodModeExtras != null && Plugin.GodModeExtras.Value
            && who.InGodMode() && AdminPanel.AdminAvailable;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UseStamina", typeof(float))]
    private static bool NoStaminaInGod(Player __instance)
    {
        // Returning false skips the original, so no stamina is spent.
        return !Extras(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UseEitr", typeof(float))]
    private static bool NoEitrInGod(Player __instance)
    {
        return !Extras(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
    private static bool NoStaggerInGod(Character __instance, ref bool __result)
    {
        // When the extras do not apply, the game's own stagger logic runs.
        if (!Extras(__instance)) return true;
        // Reports that no stagger damage was taken, and the original is skipped.
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class HallChat
{
    /// <summary>
    /// This may come back null, which is why the timer reset below checks it first.
    /// </summary>
    private static readonly AccessTools.FieldRef<Chat, float> HideTimer =
        SafeAccess.FieldRef<Chat, float>("m_hideTimer");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
    private static bool HallLine(Chat __instance, long sender, UserInfo userInfo, string text)
    {
        // Only our own channel.
        if (userInfo == null || !userInfo.UserId.IsValid || !userInfo.UserId.m_platform.Equals("MPHall")) return true;

        ZNet net = ZNet.instance;
        // Returning false drops the line completely rather than letting the game show it.
        if (net == null || __instance == null) return false;

        // Only lines that came from the server are shown.
        ZNetPeer server = net.GetServerPeer();
        // A client accepts only the server peer's id. When there is no server peer, a host accepts
        // only its own id.
        bool fromServer = server != null ? sender == server.m_uid : (net.IsServer() && sender == ZNet.GetUID());
        if (!fromServer || string.IsNullOrEmpty(text)) return false;

        // No rich text tags get through.
        string body = text.Replace('<', ' ').Replace('>', ' ');
        // The limit is applied after tags are stripped, so a 350-character line keeps its first
        // 300 characters.
        if (body.Length > 300) body = body.Substring(0, 300);

        __instance.AddString("<color=#E0A867>Server</color>: " + body);

        // A new line starts the close-fade again.
        if (HideTimer != null) HideTimer(__instance) = 0f;

        // The game's own handler is skipped so the line is never shown twice.
        return false;
    }
}

[HarmonyPatch]
internal static class AdminMapPatches
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    private static bool TeleportOnClick(Minimap __instance)
    {
        // When MapClicked reports that it handled the click, the game's left-click action is
        // skipped.
        return !AdminTools.MapClicked(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    private static bool NoPinOnTeleportClick()
    {
        // While the modifier is held, a double click places no pin.
        return !AdminTools.MapModifierHeld();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Reset))]
    private static void FogWasReset() { AdminTools.MapFogTouched(); }

    /// <summary>
    /// Loading map data and resetting the map both notify AdminTools about the fog.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapData))]
    private static void FogWasLoaded() { AdminTools.MapFogTouched(); }
}

/// <summary>
/// Drops the item from nearby item stands that hold something they do not support.
/// </summary>
[HarmonyPatch]
internal static class AltarResetCommand
{
    internal const string Name = "mp_altar_reset";
    /// <summary>
    /// Radius, in world units, around the player within which stands are checked.
    /// </summary>
    private const float Reach = 60f;

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        Terminal context = args?.Context;
        // A user without admin gets a message and nothing is changed.
        if (!AdminPanel.AdminAvailable)
        {
            context?.AddString(Loc.T("admin_not_admin"));
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null) return;

        int cleared = 0;
        ItemStand[] stands = UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None);
        foreach (ItemStand stand in stands)
        {
            if (stand == null) continue;
            if (Vector3.Distance(stand.transform.position, player.transform.position) > Reach) continue;
            if (!Wrong(stand)) continue;

            ZNetView view = stand.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            // The drop is requested through the stand's network RPC, not done by changing the
            // stand directly.
            view.InvokeRPC("DropItem");
            cleared++;
        }

        context?.AddString(cleared > 0
            ? Loc.T("altarreset_done", cleared.ToString(CultureInfo.InvariantCulture))
            : Loc.T("altarreset_none"));
    }

    // What is hanging here is not one of the items the stand supports. Stands on
    // player-placed pieces, empty stands and stands without a supported list are
    // never touched.
    private static bool Wrong(ItemStand stand)
    {
        Piece piece = stand.GetComponentInParent<Piece>();
        // Stands on player-built pieces are skipped.
        if (piece != null && piece.IsPlacedByPlayer()) return false;
        if (!stand.HaveAttachment() || stand.m_supportedItems == null || stand.m_supportedItems.Count == 0) return false;

        ZNetView view = stand.GetComponent<ZNetView>();
        string held = view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_item) : "";
        // An empty stored name means nothing is recorded, so the stand is left alone.
        if (held.Length == 0) return false;

        foreach (ItemDrop supported in stand.m_supportedItems)
            if (supported != null && supported.gameObject.name == held) return false;

        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static void AddCommand()
    {
        try
        {
            // The command is created again each time the terminal initialises.
            new Terminal.ConsoleCommand(Name, Loc.T("altarreset_help"),
                Run, false, false, false, false, false, false);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("The mp_altar_reset command could not be added: " + exception.Message);
        }
    }
}

/// <summary>
/// Two banked altars of different kinds may not stand closer than a thousand metres;
/// an altar that has never been banked is never blocked.
/// </summary>
internal static class AltarSpacingMath
{
    internal const float Spacing = 1000f;

    internal static bool TooClose(bool mine, bool theirs, bool sameKind, float distance)
    {
        // Example: both banked, different kinds, 999 apart gives true, while exactly 1000 apart,
        // or the same kind, gives false.
        return mine && theirs && !sameKind && distance < Spacing;
    }
}
