using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Stand back and look at what you built. On its own it is a camera: you fly around with
    /// the mouse and nothing changes for the character.
    ///
    /// Turn placement on and it becomes a builder. With a building tool in hand, the camera
    /// is how you carry on laying pieces, with a longer reach. Reaching for other gear, the
    /// radial menu or the key again ends the camera.
    /// </summary>
    [HarmonyPatch]
    internal static class BuildCamera
    {
        /// <summary>
        /// Escape leaves the camera instead of opening the menu.
        /// </summary>
        internal static ConfigEntry<bool> EscapeLeaves;
        /// <summary>
        /// Items near the camera are picked up as they would be near the player.
        /// </summary>
        internal static Synced<bool> PicksUp;
        /// <summary>
        /// Whether the camera is up. The game can leave free fly on its own, so the camera
        /// is checked from what it is actually doing, not from this flag alone.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Ours rather than the player's, so ours alone to put back.
        /// </summary>
        private static bool _weSetGodMode;
        /// <summary>
        /// The placement reach was lifted for the camera, so it has to go back the moment we
        /// let go of it, whatever we lifted it to.
        /// </summary>
        private static bool _reachWidened;
        /// <summary>
        /// The hands as they were, so leaving the work can be noticed: reaching for a weapon
        /// ends the camera instead of leaving you free flying in the middle of your build.
        /// </summary>
        private static ItemDrop.ItemData _right;
        /// <summary>
        /// The left hand as it was, paired with _right.
        /// </summary>
        private static ItemDrop.ItemData _left;
        /// <summary>
        /// False until the hands have been looked at once since the camera came up. The first look
        /// only records them, so whatever is already held does not end the camera.
        /// </summary>
        private static bool _handsSeen;
        /// <summary>
        /// The notice that the camera is switched off is shown once.
        /// </summary>
        private static bool _offNoticeShown;
        /// <summary>
        /// Time.time before which the hammer hint stays quiet.
        /// </summary>
        private static float _nextHint;

        /// <summary>
        /// Holds at most 64 hits per overlap query. Colliders beyond that are not seen that frame.
        /// </summary>
        private static readonly Collider[] Near = new Collider[64];
        /// <summary>
        /// -1 means the item layer mask has not been looked up yet. It is fetched on the first
        /// pickup.
        /// </summary>
        private static int _itemMask = -1;
        /// <summary>
        /// May be null. The pickup then runs without checking the game's own auto-pickup switch.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> AutoPickupOn =
            SafeAccess.StaticFieldRef<bool>(typeof(Player), "m_enableAutoPickup");
        private static readonly Func<Humanoid, ItemDrop.ItemData> LeftItemOf =
            SafeAccess.Call<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetLeftItem");

        /// <summary>
        /// The camera is up and still going.
        /// </summary>
        internal static bool Active
        {
            get { return _active && GameCamera.InFreeFly(); }
        }

        /// <summary>
        /// The camera is up and placement is turned on.
        /// </summary>
        internal static bool Building
        {
            get {
                return _active && GameCamera.InFreeFly()
                    && Plugin.BuildCameraPlacement != null && Plugin.BuildCameraPlacement.Value;
            }
        }

        /// <summary>
        /// The camera is placing and the placement patches report the input as free for it.
        /// </summary>
        internal static bool TakesInput
        {
            get { return Placing && CysaRa.Patches.BuildCameraPlacementPatches.InputIsFree(); }
        }

        /// <summary>
        /// The camera is building and the living player is in placement mode.
        /// </summary>
        internal static bool Placing
        {
            get {
                if (!_active || !GameCamera.InFreeFly()
                    || Plugin.BuildCameraPlacement == null || !Plugin.BuildCameraPlacement.Value) {
                    return false;
                }
                Player player = Player.m_localPlayer;
                return player != null && !player.IsDead() && player.InPlaceMode();
            }
        }

        /// <summary>
        /// Still allowed right now.
        /// </summary>
        internal static bool Allowed
        {
            get { return Plugin.BuildCameraAllowed != null && Plugin.BuildCameraAllowed.Value; }
        }

        internal static void Tick()
        {
            // Losing permission, the player or the game camera ends the camera before any key is
            // read.
            if (_active && (!Plugin.BuildCameraAllowed.Value || Player.m_localPlayer == null
                || GameCamera.instance == null)) {
                Exit();
            } else if (Plugin.BuildCameraAllowed.Value
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !Console.IsVisible()) {
                if (Shortcuts.Down(Plugin.BuildCameraKey.Value)) {
                    Toggle();
                } else if (_active && GameCamera.InFreeFly() && RadialPressed()) {
                    Toggle();
                }
                // Runs after the key checks, so a free fly the game dropped is cleaned up in the
                // same tick. Free fly is already off here, so only god mode and reach are put
                // back.
                if (_active && !GameCamera.InFreeFly()) {
                    // The game left free fly on its own.
                    ClearGodMode();
                    RestoreReach();
                    _active = false;
                    _handsSeen = false;
                }
            } else if (!Plugin.BuildCameraAllowed.Value && !_offNoticeShown && Player.m_localPlayer != null
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !Console.IsVisible() && Shortcuts.Down(Plugin.BuildCameraKey.Value)) {
                // Never reset, so the notice appears once per run of the game.
                _offNoticeShown = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_setting_off"));
            }
            // Re-run every tick while up. Reach lowered by anything else is lifted again, and the
            // hands are compared frame to frame.
            if (_active) {
                WidenReach();
                HammerHint();
                WatchHands();
            }
        }

        private static void WatchHands()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Building) {
                _handsSeen = false;
                return;
            }
            ItemDrop.ItemData right = GameAccess.RightItem(player);
            ItemDrop.ItemData left = LeftItemOf != null ? LeftItemOf(player) : null;
            // Only a hand that now holds different non-building gear counts. Emptying a hand or
            // taking up a tool leaves the camera running, because OtherGear is false for null.
            bool changed = _handsSeen
                && ((right != _right && OtherGear(right)) || (left != _left && OtherGear(left)));
            _right = right;
            _left = left;
            _handsSeen = true;
            if (changed) {
                Exit();
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_off"));
            }
        }

        /// <summary>
        /// Gear that is not for building: anything without build pieces, bar torches and shields.
        /// </summary>
        private static bool OtherGear(ItemDrop.ItemData item)
        {
            // Anything with build pieces is a building tool, whatever its type.
            if (item == null || item.m_shared == null || item.m_shared.m_buildPieces != null) {
                return false;
            }
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type != ItemDrop.ItemData.ItemType.Torch && type != ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// Attacking with placement on but nothing to place with tells the player to take up a
        /// building tool, at most every four seconds.
        /// </summary>
        private static void HammerHint()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Plugin.BuildCameraPlacement == null
                || !Plugin.BuildCameraPlacement.Value || player.InPlaceMode() || Time.time < _nextHint) {
                return;
            }
            if (Ui.Busy()) {
                return;
            }
            // The hint only answers an attack press.
            if (!Keys.ButtonDown("Attack") && !Keys.ButtonDown("JoyAttack")) {
                return;
            }
            // At most one hint every 4 seconds. A press at time 10 blocks hints until 14.
            _nextHint = Time.time + 4f;
            player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_need_hammer"));
        }

        private static void WidenReach()
        {
            Player player = Player.m_localPlayer;
            if (player == null) {
                return;
            }
            if (!Plugin.BuildCameraPlacement.Value) {
                RestoreReach();
                return;
            }
            // Kept to 10..100. A setting of 5 gives 10 and 250 gives 100.
            float reach = Mathf.Clamp(Plugin.BuildCameraReach.Value, 10f, 100f);
            // The player's tuning is applied first, and reach is raised only if it falls short. A
            // tuned reach above the setting stays as it is.
            if (!_reachWidened || player.m_maxPlaceDistance < reach) {
                Tuning.ApplyToPlayer(player);
                if (player.m_maxPlaceDistance < reach) {
                    player.m_maxPlaceDistance = reach;
                }
                _reachWidened = true;
            }
        }

        private static void RestoreReach()
        {
            if (_reachWidened) {
                _reachWidened = false;
                // The tuning is applied again rather than a saved value restored, so whatever the
                // tuning says now wins.
                Tuning.ApplyToPlayer(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Enter or leave the free-fly camera.
        /// </summary>
        /// <remarks>
        /// God mode is turned on for the flight if the player did not have it, and put back
        /// after it.
        /// </remarks>
        internal static void Toggle()
        {
            Player player = Player.m_localPlayer;
            GameCamera camera = GameCamera.instance;
            if (player == null || camera == null) {
                return;
            }
            if (!_active) {
                // If the game is already in free fly, it is left on instead of being toggled off.
                if (!GameCamera.InFreeFly()) {
                    camera.ToggleFreeFly();
                }
                // God mode is marked as ours only when the player did not already have it. Their
                // own god mode survives the exit.
                if (!player.InGodMode()) {
                    player.SetGodMode(true);
                    _weSetGodMode = true;
                }
                _active = true;
                if (!Plugin.BuildCameraPlacement.Value) {
                    player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_on"));
                    return;
                }
                if (player.InPlaceMode()) {
                    player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_on_build"));
                    return;
                }
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_on_hammer"));
                return;
            }
            Exit();
            player.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_off"));
        }

        internal static void Exit()
        {
            // Toggled only while in free fly, so Exit is harmless when the game has already left
            // it.
            if (GameCamera.instance != null && GameCamera.InFreeFly()) {
                GameCamera.instance.ToggleFreeFly();
            }
            ClearGodMode();
            RestoreReach();
            _active = false;
            _handsSeen = false;
            _right = null;
            _left = null;
        }

        private static bool RadialPressed()
        {
            // A press that lands while the radial or a menu is open belongs to that and does not
            // end the camera.
            if (Hud.InRadial() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()
                || TextInput.IsVisible()) {
                return false;
            }
            return Keys.ButtonDown("OpenRadial") || Keys.ButtonDown("OpenEmote") || Keys.ButtonDown("JoyRadial");
        }

        private static bool MenuPressed()
        {
            // The gamepad menu button counts only while the alt-keys button is not held.
            return Keys.ZDown(KeyCode.Escape) || (Keys.ButtonDown("JoyMenu") && !Keys.Button("JoyAltKeys"));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Show")]
        private static bool EscapeOut()
        {
            // Only the menu key leaves the camera. A menu opened any other way still shows.
            if (EscapeLeaves == null || !EscapeLeaves.Value || !Active || !MenuPressed()) {
                return true;
            }
            Exit();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("feata_cam_off"));
            // Skips Menu.Show, so this press does not open the menu.
            return false;
        }

        /// <summary>
        /// Draws items near the camera in and picks them up, as the game does near the player.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static void PickUpAtCamera(Player __instance, float dt)
        {
            // Only the local player gathers at the camera.
            if (PicksUp == null || !PicksUp.Value || !Active || __instance != Player.m_localPlayer
                || GameCamera.instance == null) {
                return;
            }
            if (__instance.IsDead() || __instance.IsTeleporting() || (AutoPickupOn != null && !AutoPickupOn())) {
                return;
            }
            if (_itemMask == -1) {
                _itemMask = LayerMask.GetMask("item");
            }
            Vector3 center = GameCamera.instance.transform.position;
            // At least 2. A pickup range of 0 still draws in items within 2 units.
            float range = Mathf.Max(2f, __instance.m_autoPickupRange);
            // With the camera inside the player's own range, the game's pickup already covers it.
            if (Vector3.Distance(center, __instance.transform.position) <= range) {
                return;
            }
            Inventory inventory = __instance.GetInventory();
            int count = Physics.OverlapSphereNonAlloc(center, range, Near, _itemMask);
            for (int i = 0; i < count; i++) {
                // Only colliders with an attached rigidbody carrying an ItemDrop are considered.
                Rigidbody body = Near[i].attachedRigidbody;
                ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : null;
                if (drop == null || !drop.m_autoPickup || drop.IsPiece()
                    || __instance.HaveUniqueKey(drop.m_itemData.m_shared.m_name)) {
                    continue;
                }
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) {
                    continue;
                }
                // Not ours to take: ownership is requested and the item is tried again on a later
                // tick.
                if (!drop.CanPickup()) {
                    drop.RequestOwn();
                    continue;
                }
                if (drop.InTar()) {
                    continue;
                }
                // Loaded before its weight and stack are read.
                drop.Load();
                if (inventory == null || !inventory.CanAddItem(drop.m_itemData)
                    || drop.m_itemData.GetWeight() + inventory.GetTotalWeight() > __instance.GetMaxCarryWeight()) {
                    continue;
                }
                float distance = Vector3.Distance(drop.transform.position, center);
                if (distance > range) {
                    continue;
                }
                // Within 0.5 units it is picked up. Farther away it moves toward the camera at 15
                // units a second, about 0.3 units in a 0.02 s frame.
                if (distance < 0.5f) {
                    __instance.Pickup(drop.gameObject, true, true);
                } else {
                    drop.transform.position += Vector3.Normalize(center - drop.transform.position) * 15f * dt;
                }
            }
        }

        private static void ClearGodMode()
        {
            // Only god mode the camera turned on is turned off.
            if (_weSetGodMode) {
                Player player = Player.m_localPlayer;
                if (player != null && player.InGodMode()) {
                    player.SetGodMode(false);
                }
                _weSetGodMode = false;
            }
        }

        /// <summary>
        /// Notes a hit by the local player on a creature not yet marked as cheated, while god
        /// mode is ours.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void MarkBefore(Character __instance, HitData hit, out bool __state)
        {
            // Passed to the postfix. It is true only when the creature was unmarked before this
            // hit and the hit is the local player's, so the postfix clears only a mark this hit
            // made.
            __state = false;
            if (!_weSetGodMode || __instance == null || hit == null || __instance.IsPlayer()) {
                return;
            }
            Player player = Player.m_localPlayer;
            ZNetView view = __instance.GetComponent<ZNetView>();
            __state = player != null && view != null && view.IsValid()
                && !GameAccess.Cheated(view.GetZDO()) && GameAccess.ByLocal(hit, player);
        }

        /// <summary>
        /// The god mode the camera turned on does not count as cheating: such a hit does not
        /// leave the creature marked, unless the player is cheating otherwise.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void CameraIsNoCheat(Character __instance, bool __state)
        {
            if (!__state || !_weSetGodMode) {
                return;
            }
            Player player = Player.m_localPlayer;
            // If the player cheats in some other way, the mark stays.
            if (player == null || player.IsDebugFlying() || player.InGhostMode()
                || player.GetInventory().CheatedDamagingItemEquipped()) {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && GameAccess.Cheated(view.GetZDO())) {
                GameAccess.MarkCheated(view.GetZDO(), false);
            }
        }
    }
}
