// Locked chests: the Lock chest key marks a chest locked ("MP_ChestLocked" on its ZDO), and a locked chest is passed by stations, companions and the collectors, and by crafting when that switch is on.
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class ChestLock
    {
        internal const string LockedKey = "MP_ChestLocked";

        /// <summary>Asks a chest's owner to set or clear its lock. Carries one int, 1 to lock, 0 to open.</summary>
        internal const string LockRpc = "MP_ChestLockSet";

        internal static Synced<bool> Enabled;

        /// <summary>Locks or unlocks the hovered chest.</summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;

        // Who may open a container, looked up by its name and parameter types.
        private static readonly Func<Container, long, bool> ChestAllows
            = SafeAccess.Call<Func<Container, long, bool>>(typeof(Container), "CheckAccess", typeof(long));
        private static readonly KeyHint LockHint = new KeyHint("chestlock_lock_hint");
        private static readonly KeyHint UnlockHint = new KeyHint("chestlock_unlock_hint");

        // A chest counts as locked only while the feature is on; one with no network view never is.
        internal static bool Locked(Container chest)
        {
            if (!On || chest == null)
            {
                return false;
            }
            ZNetView view = CysaRa.Nearby.ViewOf(chest);
            return view != null && view.IsValid() && view.GetZDO().GetBool(LockedKey, false);
        }

        // The chest's view when a player built it; a creature's bag is no chest here.
        private static ZNetView Built(Container chest)
        {
            ZNetView view = CysaRa.Nearby.ViewOf(chest);
            Piece piece = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
            return view != null && view.IsValid() && piece != null && piece.IsPlacedByPlayer()
                && chest.GetComponent<Character>() == null ? view : null;
        }

        // The same checks that guard opening the chest: the container's own rule, and a guard stone when it asks for one.
        private static bool MayOpen(Container chest, Player player, bool flash)
        {
            return (ChestAllows == null || ChestAllows(chest, player.GetPlayerID()))
                && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, flash, false));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
        private static void Listen(Container __instance)
        {
            ZNetView view = CysaRa.Nearby.ViewOf(__instance);
            if (view == null || view.GetZDO() == null) return;
            try
            {
                view.Register<int>(LockRpc, (sender, value) =>
                {
                    if (On && view.IsValid() && view.IsOwner()) view.GetZDO().Set(LockedKey, value == 1);
                });
            }
            catch (ArgumentException) { /* already registered on this view */ }
        }

        // Low priority, so the lock note is added after other hover text.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void Hover(Container __instance, ref string __result)
        {
            if (!On || string.IsNullOrEmpty(__result)) return;
            bool locked = Locked(__instance);
            if (locked) __result = __result + "\n" + Loc.T("chestlock_hover");
            if (KeySet && Player.m_localPlayer != null && Built(__instance) != null
                && MayOpen(__instance, Player.m_localPlayer, false))
                __result = __result + "\n" + (locked ? UnlockHint : LockHint).For(Key);
        }

        // The lock key is read after the player's own update.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void KeyPressed(Player __instance)
        {
            if (!On || !KeySet || __instance != Player.m_localPlayer || !Shortcuts.Down(Key.Value)) return;
            if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) return;

            GameObject hover = __instance.GetHoverObject();
            Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
            ZNetView view = chest != null ? Built(chest) : null;
            if (view == null) return;
            if (!MayOpen(chest, __instance, true))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return;
            }

            int value = view.GetZDO().GetBool(LockedKey, false) ? 0 : 1;
            if (view.IsOwner()) view.GetZDO().Set(LockedKey, value == 1);
            else view.InvokeRPC(LockRpc, value);
            __instance.Message(MessageHud.MessageType.Center,
                Loc.T(value == 1 ? "chestlock_locked_now" : "chestlock_unlocked_now"));
        }
    }
}
