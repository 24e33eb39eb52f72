using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// An extra set of map marker icons, cycled with a key and used for new
    /// markers in place of the plain ones.
    /// </summary>
    internal static class MapIcons
    {
        internal static PlayerOption<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> CycleKey;

        // Zero is the map's own icon; the rest index Hidden.
        private static readonly Minimap.PinType[] Hidden =
        {
            (Minimap.PinType)14, (Minimap.PinType)15, (Minimap.PinType)16, (Minimap.PinType)17
        };
        /// <summary>
        /// Indexed by _picked, so it holds one entry more than Hidden and must stay in step with
        /// it.
        /// </summary>
        private static readonly string[] Names =
        {
            "mapicon_normal", "mapicon_one", "mapicon_two", "mapicon_three", "mapicon_memorial"
        };

        private static int _picked;
        private static float _next;

        internal static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// _picked of zero means the map's own icon, so nothing is swapped.
        /// </summary>
        internal static bool Picking => On && _picked > 0;

        internal static Minimap.PinType Chosen(Minimap.PinType asked) =>
            Picking ? Hidden[_picked - 1] : asked;

        /// <summary>
        /// Moves the extra map icon key from Left Shift and M, which also opens
        /// and closes the map, to Left Shift and P. Done once; a file in the
        /// config folder records that the check has run. Any other key is left
        /// as it was set.
        /// </summary>
        internal static void MoveOffTheMapKey()
        {
            string done = Path.Combine(Paths.ConfigPath, "cysara.map-icon-key-149.txt");
            // The marker file makes this run once; deleting it makes the check run again.
            if (CycleKey == null || File.Exists(done))
            {
                return;
            }
            try
            {
                KeyboardShortcut shortcut = CycleKey.Value;
                KeyCode[] held = shortcut.Modifiers.ToArray();
                // Only exactly Left Shift with M is moved; M with other or extra modifiers is
                // kept.
                if (shortcut.MainKey == KeyCode.M && held.Length == 1 &&
                    held[0] == KeyCode.LeftShift)
                {
                    CycleKey.Value = new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift);
                    // With settings locked the lock file is rewritten too, so the new key is kept
                    // in it.
                    if (Plugin.LockSettings != null && Plugin.LockSettings.LocalValue)
                    {
                        SettingsLock.Write(Plugin.Settings);
                    }
                    Plugin.Log.LogInfo(
                        "The extra map icon key was still Left Shift and M, and M also opens and closes the " +
                        "map, so it is Left Shift and P now. Set it back in the launcher if you want it where it was.");
                }
                // Written even when the key was not moved, so the check is not repeated.
                File.WriteAllText(done,
                    "The extra map icon key was checked once and moved from Left Shift and M to Left Shift and P " +
                    "if it was still Left Shift and M, when version 1.49 moved it off the map key. Any other key " +
                    "was left as you set it. Delete this file to check again.");
            }
            catch (Exception e)
            {
                // A failure leaves no marker file, so the check is tried again on the next call.
                Plugin.Log.LogWarning($"Could not move the extra map icon key: {e.Message}");
            }
        }

        /// <summary>
        /// Runs every frame: when the cycle key and all its modifiers are down,
        /// moves to the next icon and says which one is chosen.
        /// </summary>
        internal static void Tick()
        {
            if (!On || CycleKey == null || Player.m_localPlayer == null || Minimap.instance == null)
            {
                return;
            }
            // A fifth of a second must pass between steps, and typing in chat never cycles.
            if (Time.time < _next || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return;
            }
            KeyboardShortcut shortcut = CycleKey.Value;
            // A shortcut with no main key never fires.
            if (shortcut.MainKey == KeyCode.None || !Keys.Down(shortcut.MainKey))
            {
                return;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Keys.Held(modifier))
                {
                    return;
                }
            }
            _next = Time.time + 0.2f;
            // Wraps through zero, which is the map's own icon: 0, 1, 2, 3, 4, then 0.
            _picked = (_picked + 1) % (Hidden.Length + 1);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                Loc.T("mapicon_now", Loc.T(Names[_picked])));
        }
    }

    /// <summary>
    /// Which icon a new saved marker carries.
    /// </summary>
    [HarmonyPatch]
    internal static class MapIconPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
        private static void UseTheChosenIcon(ref Minimap.PinType type, bool save)
        {
            // Unsaved pins and pins placed by sharing, auto pins or ore pins keep their type.
            if (!save || !MapIcons.Picking || MapShare.Applying || AutoPins.Adding || OrePins.Adding)
            {
                return;
            }
            // Only the player's own plain icons are swapped.
            if (type == Minimap.PinType.Icon0 || type == Minimap.PinType.Icon1 || type == Minimap.PinType.Icon2 ||
                type == Minimap.PinType.Icon3 || type == Minimap.PinType.Icon4)
            {
                type = MapIcons.Chosen(type);
            }
        }
    }
}
