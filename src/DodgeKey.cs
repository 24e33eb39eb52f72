/*
 * Runs after each Player.Update to read a configurable dodge shortcut for the local player and
 * call the game's Player.Dodge through a bound delegate. The direction is the movement input, or
 * else the facing direction (reversed while blocking), flattened and normalized. Exceptions are
 * caught, and each call's time is recorded.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Dodge on a key of its own, through the game's own Dodge.
[HarmonyPatch]
internal static class DodgeKey
{
    private static bool _failed;

    private static readonly Action<Player, Vector3> DodgeToward =
        SafeAccess.Call<Action<Player, Vector3>>(typeof(Player), "Dodge");

    private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
        SafeAccess.FieldRef<Character, Vector3>("m_moveDir");

    private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
        SafeAccess.FieldRef<Character, Vector3>("m_lookDir");

    private static readonly int ReadKeyTiming = Timing.Part("The dodge key after Player.Update");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void ReadKey(Player __instance)
    {
        long started = Timing.Begin();
        try
        {
            // A null accessor means its reflection lookup failed, so the feature quietly does
            // nothing. Pressed comes last, so the key is only read for the local player.
            if (__instance == null || MoveDir == null || LookDir == null || DodgeToward == null
                || __instance != Player.m_localPlayer || !Pressed())
            {
                return;
            }

            if (Ui.Busy() || CompanionStyler.IsOpen || Hud.InRadial()
                || PlayerController.HasInputDelay || GameCamera.InFreeFly()
                || __instance.IsDead() || __instance.IsAttached())
            {
                return;
            }

            // Zeroing y keeps the dodge level. With movement input under 0.1 in length, the facing
            // direction is used instead, so a still player facing (0, 0.5, 1) dodges along (0, 0,
            // 1), or along (0, 0, -1) when blocking.
            Vector3 dir = MoveDir(__instance);
            dir.y = 0f;
            if (dir.magnitude < 0.1f)
            {
                dir = LookDir(__instance);
                dir.y = 0f;
                if (__instance.IsBlocking())
                {
                    dir = -dir;
                }
            }

            // Under 0.1 in length, as when looking straight up or down, no direction is left worth
            // normalizing.
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }

            DodgeToward(__instance, dir.normalized);
        }
        catch (Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("Dodge key tripped up. The game carries on, and this is only logged once. " + ex);
            }
        }
        finally
        {
            // This runs on every return path and after exceptions, so each call is timed.
            Timing.Add(ReadKeyTiming, started);
        }
    }

    // The key counts once its main key goes down while every modifier is held.
    private static bool Pressed()
    {
        if (Plugin.DodgeKey == null)
        {
            return false;
        }

        KeyboardShortcut shortcut = Plugin.DodgeKey.Value;
        if (shortcut.MainKey == KeyCode.None || !Keys.Down(shortcut.MainKey))
        {
            return false;
        }

        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (!Keys.Held(modifier))
            {
                return false;
            }
        }

        return true;
    }
}
