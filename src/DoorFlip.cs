using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// Doors swing the other way. The flip is a bool on the door's ZDO, so every client
// near the door reads the same swing.
[HarmonyPatch]
internal static class DoorFlip
{
    internal const string FlipKey = "MP_DoorFlip";
    internal static readonly int FlipHash = StringExtensionMethods.GetStableHashCode(FlipKey);

    private static readonly AccessTools.FieldRef<Door, ZNetView> View =
        SafeAccess.FieldRef<Door, ZNetView>("m_nview");

    internal static bool Swing(bool forward, bool flipped)
    {
        // Flipping is its own inverse, so a second flip gives back the door's usual swing.
        return flipped ? !forward : forward;
    }

    internal static ConfigEntry<KeyboardShortcut> Key;
    internal static PlayerOption<bool> Hold;

    internal static bool HoldMode
    {
        get { return Hold != null && Hold.Value; }
    }

    // While the key is held the door swings against its usual direction.
    internal static Vector3 HeldSwing(Vector3 userDir, bool holdMode, bool held)
    {
        // Turning the direction Open receives sends the door the other way only while both hold
        // mode and the key are on.
        return holdMode && held ? -userDir : userDir;
    }

    private static bool KeyHeld()
    {
        return Key != null && Key.Value.MainKey != KeyCode.None && Shortcuts.Held(Key.Value);
    }

    // In hold mode, the direction handed to Open is turned while the key is held.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Door), "Open")]
    static void SwingWhileHeld(ref Vector3 userDir)
    {
        // Outside hold mode Open's direction is left alone, and FlipKeyPressed stores a lasting
        // flip instead.
        if (!HoldMode)
        {
            return;
        }

        userDir = HeldSwing(userDir, true, KeyHeld());
    }

    // Every use of the door comes through here, so all clients apply the flip the
    // same way. Only a closed door's swing is turned.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Door), "RPC_UseDoor")]
    static void SwingTheOtherWay(Door __instance, ref bool forward)
    {
        ZNetView nview = __instance != null && View != null ? View(__instance) : null;
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        // State 0 is the closed door, so an open door closes the way it opened rather than being
        // turned a second time.
        if (zdo.GetInt(ZDOVars.s_state) == 0)
        {
            forward = Swing(forward, zdo.GetBool(FlipHash));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    static void FlipKeyPressed(Player __instance)
    {
        // Hold mode and the stored toggle exclude each other, so a press in hold mode never writes
        // the ZDO.
        if (HoldMode || Key == null || __instance != Player.m_localPlayer)
        {
            return;
        }

        if (Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value))
        {
            return;
        }

        if (Ui.Busy() || (TextInput.instance != null && TextInput.IsVisible()))
        {
            return;
        }

        GameObject hover = __instance.GetHoverObject();
        Door door = hover != null ? hover.GetComponentInParent<Door>() : null;
        if (door == null)
        {
            return;
        }

        ZNetView nview = View != null ? View(door) : null;
        Piece piece = door.GetComponent<Piece>();
        if (nview == null || !nview.IsValid() || piece == null || !piece.IsPlacedByPlayer()
            || door.m_keyItem != null)
        {
            return;
        }

        // The game's own ward check, then the piece access rules.
        if ((door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position))
            || !PieceAccess.LocalMayUse(door))
        {
            __instance.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return;
        }

        // The flip changes the ZDO every client reads, so only the door's owner changes it.
        if (!nview.IsOwner())
        {
            // Claiming ownership can fail, so it is checked again before writing.
            nview.ClaimOwnership();
        }

        if (!nview.IsOwner())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        // Reads and writes the same ZDO value that SwingTheOtherWay reads, so the next use of the
        // door follows it.
        bool now = !zdo.GetBool(FlipHash);
        zdo.Set(FlipHash, now);
        __instance.Message(
            MessageHud.MessageType.Center,
            Loc.T(now ? "bidea_door_flipped" : "bidea_door_usual"),
            0,
            null);
    }
}
