using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Placing from the build camera: aim with the camera, let go to place.
    ///
    /// Player.Update skips all of its placement work while the camera is free, so nothing
    /// places. This runs Player.UpdatePlacement ourselves, with the camera standing in for
    /// the character's aim, whenever the camera is free.
    ///
    /// While the camera is free the number keys switch the hotbar here, and the mouse wheel
    /// turns the piece once a notch has gone by.
    /// </summary>
    [HarmonyPatch]
    internal static class BuildCameraPlacementPatches
    {
        private static readonly System.Action<Player, bool, float> UpdatePlacement =
            SafeAccess.Call<System.Action<Player, bool, float>>(typeof(Player), "UpdatePlacement");

        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, float> FlySpeed =
            SafeAccess.FieldRef<GameCamera, float>("m_freeFlySpeed");
        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, Transform> FlyTarget =
            SafeAccess.FieldRef<GameCamera, Transform>("m_freeFlyTarget");
        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, Transform> FlyLockon =
            SafeAccess.FieldRef<GameCamera, Transform>("m_freeFlyLockon");
        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, Vector3> FlySavedVelocity =
            SafeAccess.FieldRef<GameCamera, Vector3>("m_freeFlySavedVel");
        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, float> FlyYaw =
            SafeAccess.FieldRef<GameCamera, float>("m_freeFlyYaw");
        private static readonly HarmonyLib.AccessTools.FieldRef<GameCamera, float> FlyPitch =
            SafeAccess.FieldRef<GameCamera, float>("m_freeFlyPitch");
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, float> ScrollSoFar =
            SafeAccess.FieldRef<Player, float>("m_scrollCurrAmount");
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, int> Turns =
            SafeAccess.FieldRef<Player, int>("m_placeRotation");

        private static readonly string[] HotbarButtons =
        {
            "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8"
        };
        private static readonly string[] HotbarAltButtons =
        {
            "Hotbar1Alt", "Hotbar2Alt", "Hotbar3Alt", "Hotbar4Alt", "Hotbar5Alt", "Hotbar6Alt",
            "Hotbar7Alt", "Hotbar8Alt"
        };

        private static bool _turnedForTheGame;
        private static bool _placeFailed;

        private static readonly int PlaceFromCameraTiming = Timing.Part("Build camera placing after Player.Update");

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void PlaceFromCamera(Player __instance)
        {
            long at = Timing.Begin();
            try
            {
                // Hotbar swapping runs before the UpdatePlacement null check, so the number keys
                // still work even when the placement method could not be found.
                if (ReferenceEquals(__instance, Player.m_localPlayer) && BuildCamera.Building && InputIsFree())
                {
                    SwapFromHotbar(__instance);
                }

                if (!ReferenceEquals(__instance, Player.m_localPlayer) || UpdatePlacement is null)
                {
                    return;
                }

                if (!BuildCamera.Placing || !InputIsFree())
                {
                    return;
                }

                PlaceWithWheel(__instance);
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later ones are swallowed so that an error
                // thrown every frame cannot flood the log or stop Player.Update.
                if (!_placeFailed)
                {
                    _placeFailed = true;
                    Plugin.Log.LogError("Building from the build camera tripped up. The game carries on, and this is only logged once. " + e);
                }
            }
            finally
            {
                // Recorded in finally so the timing includes frames that returned early or threw.
                Timing.Add(PlaceFromCameraTiming, at);
            }
        }

        /// <summary>Runs the placement, with the mouse wheel turning the piece or left out of it.</summary>
        private static void PlaceWithWheel(Player player)
        {
            // This path is also taken when the scroll field could not be found, because the
            // subtract-and-restore below needs that field.
            if (WheelTurns() || ScrollSoFar is null)
            {
                // The wheel, the walk and the turn count are read before the call, so that
                // afterwards any change means the game handled the wheel itself.
                float wheel = ZInput.GetMouseScrollWheel();
                float scrolled = ScrollSoFar is null ? 0f : ScrollSoFar(player);
                int turns = Turns is null ? 0 : Turns(player);
                UpdatePlacement(player, true, Time.deltaTime);
                TurnIfTheGameDidNot(player, wheel, scrolled, turns);
                return;
            }

            // Take this frame's wheel off the reading for the duration of the call, so the
            // game's own walk ends where it began. The reading goes back either way.
            float saved = ScrollSoFar(player);
            // The frame's wheel is subtracted so that when the game adds it back during
            // UpdatePlacement the walk nets to zero and no turn happens. Example: saved 0.3, wheel
            // 0.2, threshold 0.5: the game sees 0.1 + 0.2 = 0.3 and stays under the threshold.
            ScrollSoFar(player) = saved - ZInput.GetMouseScrollWheel();
            try
            {
                UpdatePlacement(player, true, Time.deltaTime);
            }
            finally
            {
                // Restored in finally so that a throw from UpdatePlacement still leaves the
                // reading as it was before the call.
                ScrollSoFar(player) = saved;
            }
        }

        /// <summary>
        /// Whether the mouse wheel turns the piece while the mouse places.
        /// </summary>
        internal static bool WheelTurns()
            => Plugin.BuildCameraWheelTurns == null || Plugin.BuildCameraWheelTurns.Value;

        /// <summary>
        /// Turns the piece from the wheel when the game's placement left it unturned.
        ///
        /// The wheel is walked up by what moved it; each time it crosses the threshold the
        /// piece turns one way and the walk starts over.
        /// </summary>
        private static void TurnIfTheGameDidNot(Player player, float wheel, float scrolled, int turns)
        {
            // A zero wheel, a missing field, blueprint placing, a held tilt modifier, an open
            // build menu or a piece that cannot rotate leaves the wheel unused for turning.
            if (wheel == 0f || ScrollSoFar is null || Turns is null
                || Blueprints.Placing
                || PieceTilt.ScrollModifierHeld || Hud.IsPieceSelectionVisible()
                || !player.CanRotatePiece())
            {
                return;
            }

            // If the game already walked or turned this frame, what it did is what stays.
            if (ScrollSoFar(player) != scrolled || Turns(player) != turns)
            {
                return;
            }

            // Example: threshold 1, scrolled 0.8, wheel 0.3 gives 1.1, so the piece turns by +1
            // and the walk resets to 0. A total of exactly the threshold does not turn.
            float walked = scrolled + wheel;
            if (walked > player.m_scrollAmountThreshold)
            {
                walked = 0f;
                Turns(player) = turns + 1;
            }
            else if (walked < -player.m_scrollAmountThreshold)
            {
                walked = 0f;
                Turns(player) = turns - 1;
            }
            ScrollSoFar(player) = walked;

            // Logged once only, so a game that always skips the wheel does not flood the log.
            if (!_turnedForTheGame)
            {
                _turnedForTheGame = true;
                Plugin.Log.LogInfo("Build camera: the game skipped the mouse wheel while placing, so the build camera turned the piece itself. This is only logged once.");
            }
        }

        /// <summary>That the wheel is still this piece's: not once the build menu is open.</summary>
        private static bool WheelTurnsPiece()
        {
            Player player = Player.m_localPlayer;
            return BuildCamera.Placing && player != null && player.CanRotatePiece()
                   && !Hud.IsPieceSelectionVisible();
        }

        private static void SwapFromHotbar(Player player)
        {
            for (int i = 0; i < HotbarButtons.Length; i++)
            {
                if (Keys.ButtonDown(HotbarButtons[i]) || Keys.ButtonDown(HotbarAltButtons[i]))
                {
                    // The hotbar is numbered from 1, so index 0 is slot 1. Every pressed key is
                    // used, so several in one frame each fire in order.
                    player.UseHotbarItem(i + 1);
                }
            }
        }

        /// <summary>
        /// That the pad is turning the piece.
        /// </summary>
        private static bool TurningWithPad()
        {
            if (!ZInput.IsGamepadActive())
            {
                return false;
            }

            // The right-rotate button only counts when the input layout is not the default one.
            return Keys.Button("JoyRotate")
                   || ZInput.InputLayout != InputLayout.Default && Keys.Button("JoyRotateRight");
        }

        /// <summary>
        /// While the build menu, the inventory or the game menu is up the camera sits still.
        ///
        /// Asked in a prefix, and the body skipped. The camera's state is recorded first so
        /// the postfix can put it back.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateFreeFly))]
        private static bool HoldStillInMenus(GameCamera __instance, out FlyState __state)
        {
            // The speed is capped before the snapshot, so the speed saved for restoring is already
            // inside the cap.
            CapSpeed(__instance);

            __state = new FlyState
            {
                Speed = FlySpeed is null ? 0f : FlySpeed(__instance),
                Yaw = FlyYaw is null ? 0f : FlyYaw(__instance),
                Pitch = FlyPitch is null ? 0f : FlyPitch(__instance),
                Position = __instance.transform.position,
                Rotation = __instance.transform.rotation
            };

            if (!BuildCamera.Placing)
            {
                return true;
            }

            // Returning false skips UpdateFreeFly for the frame. The postfix still runs and reads
            // __state.
            return !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();
        }

        /// <summary>
        /// After free flight: while a pad turns the piece the camera stays where it was,
        /// the camera is kept within its distance, speed and above the ground, and while
        /// placing the wheel's speed, the target, the lockon and the saved velocity are
        /// put right.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateFreeFly))]
        private static void LeaveToolButtonsToTheTool(GameCamera __instance, FlyState __state)
        {
            // Putting back the yaw, pitch and transform from before the flight keeps the pad's
            // rotate buttons from also moving the camera.
            if (BuildCamera.Placing && TurningWithPad() && FlyYaw != null && FlyPitch != null)
            {
                FlyYaw(__instance) = __state.Yaw;
                FlyPitch(__instance) = __state.Pitch;
                __instance.transform.SetPositionAndRotation(__state.Position, __state.Rotation);
            }

            // The distance the camera stands off from a point just above the character,
            // held to the setting.
            if (BuildCamera.Active && Plugin.BuildCameraDistance != null
                && Plugin.BuildCameraDistance.Value > 0f && Player.m_localPlayer != null)
            {
                // The setting is kept within 5 to 1000. The camera is only pulled in when it is
                // farther than this, never pushed out.
                float wanted = Mathf.Clamp(Plugin.BuildCameraDistance.Value, 5f, 1000f);
                // The anchor is one unit above the character's position.
                Vector3 at = Player.m_localPlayer.transform.position + Vector3.up;
                Vector3 offset = __instance.transform.position - at;
                // Only larger offsets are scaled, so a zero offset never reaches normalized.
                if (offset.magnitude > wanted)
                {
                    __instance.transform.position = at + offset.normalized * wanted;
                }
            }

            if (BuildCamera.Active)
            {
                // Capped again after flight, because the flight update may have raised the speed
                // since the prefix ran.
                CapSpeed(__instance);

                // Nothing flies beneath the ground.
                if (ZoneSystem.instance != null)
                {
                    Vector3 position = __instance.transform.position;
                    // Example: ground at 12 means the camera is held at y 12.5 or higher.
                    float ground = ZoneSystem.instance.GetGroundHeight(position) + 0.5f;
                    if (position.y < ground)
                    {
                        position.y = ground;
                        __instance.transform.position = position;
                    }
                }
            }

            if (BuildCamera.Placing)
            {
                // The wheel turns the piece, so it leaves the flying speed as it was.
                if (FlySpeed != null && WheelTurns() && WheelTurnsPiece())
                {
                    // Restoring the speed from before the flight undoes any wheel speed change,
                    // since the wheel turns the piece this frame.
                    FlySpeed(__instance) = __state.Speed;
                }

                // No target and no lockon for the camera to follow.
                if (FlyTarget != null)
                {
                    FlyTarget(__instance) = null;
                }
                if (FlyLockon != null)
                {
                    FlyLockon(__instance) = null;
                }
                // No drift left over from an earlier flight.
                if (FlySavedVelocity != null)
                {
                    FlySavedVelocity(__instance) = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// The game's screenshot is skipped while placing, unless F11 was pressed.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.ScreenShot))]
        private static bool NoScreenshotFromTheBuildMenuButton()
            => !BuildCamera.Placing || Keys.ZDown(KeyCode.F11);

        /// <summary>
        /// Flying capped at the speed setting while the build camera is active.
        /// </summary>
        private static void CapSpeed(GameCamera camera)
        {
            if (BuildCamera.Active && FlySpeed != null && Plugin.BuildCameraSpeed != null)
            {
                // The setting is held to 2 to 100 before it is used as a cap. Speeds already below
                // the cap are left alone.
                float cap = Mathf.Clamp(Plugin.BuildCameraSpeed.Value, 2f, 100f);
                if (FlySpeed(camera) > cap)
                {
                    FlySpeed(camera) = cap;
                }
            }
        }

        private static int _freeFrame = -1;
        private static bool _free;

        private static bool _searchBroken;

        /// <summary>
        /// Nothing is being typed over, and nothing is on top of the crosshair.
        ///
        /// Asked several times a frame, so it is worked out once per frame.
        /// </summary>
        internal static bool InputIsFree()
        {
            int frame = Time.frameCount;
            // The answer is cached per frame number. The first call each frame refreshes it and
            // later calls in that frame reuse it.
            if (frame != _freeFrame)
            {
                _freeFrame = frame;
                _free = ReadInputFree();
            }
            return _free;
        }

        private static bool ReadInputFree()
        {
            if (Ui.Busy())
            {
                return false;
            }

            // A text notice on screen, or the build menu's search box having the keyboard.
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return false;
            }

            return !SearchFieldFocused();
        }

        /// <summary>The build menu's search box has the keyboard.</summary>
        private static bool SearchFieldFocused()
        {
            if (_searchBroken)
            {
                return false;
            }

            try
            {
                return ReadSearch();
            }
            catch (MissingMemberException)
            {
                _searchBroken = true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadSearch()
        {
            Hud hud = Hud.instance;
            if (hud == null)
            {
                return false;
            }
            BuildUi build = hud.m_buildUi;
            return build != null && build.SearchFieldFocused;
        }

        private struct FlyState
        {
            internal float Speed;
            internal float Yaw;
            internal float Pitch;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }
    }
}
