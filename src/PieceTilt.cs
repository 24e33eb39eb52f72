using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Free rotation for building pieces: tilt and roll on top of the game's own turn, with a gizmo.
    /// </summary>
    [HarmonyPatch]
    internal static class PieceTilt
    {
        /// <summary>
        /// The game's own turn step in degrees, put back on the player once free rotation is
        /// switched off.
        /// </summary>
        private const float VanillaStep = 22.5f;

        internal static PlayerOption<bool> Gizmo;
        internal static ConfigEntry<KeyboardShortcut> TiltScrollKey;
        internal static ConfigEntry<KeyboardShortcut> RollScrollKey;
        internal static ConfigEntry<KeyboardShortcut> StepKey;
        internal static ConfigEntry<KeyboardShortcut> AlignKey;

        // The step picked with the step key, the turns before the game's scroll, the axis last used and until
        // when it shows, whether the next ghost keeps the adopted angles and until when, the tilt and roll,
        // the ghost seen last and its name, whether this ghost is tilted, and whether the step was changed.
        private static float _stepPicked;
        private static int _turnsBefore;
        private static int _axis;
        private static float _axisUntil;
        private static bool _keepNext;
        private static float _keepUntil;
        private static float _pitch;
        private static float _roll;
        private static string _pieceName;
        private static GameObject _ghostSeen;
        private static bool _tilting;
        private static bool _stepChanged;

        /// <summary>The angle on each axis, for the gizmo.</summary>
        internal static float Pitch => _pitch;
        internal static float Roll => _roll;

        /// <summary>
        /// Which axis the gizmo marks (1 pitch, 2 turn, 3 roll), until just after the input that set it; 0 otherwise.
        /// </summary>
        internal static int ActiveAxis
        {
            get { return Time.time < _axisUntil ? _axis : 0; }
        }

        /// <summary>Sets the step size on the player and reads the tilt and turn keys before the game places the ghost.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void BeforeGhost(Player __instance)
        {
            // Cleared first, so any early return below leaves the swapped Euler call untilted for
            // this frame.
            _tilting = false;
            if (__instance != Player.m_localPlayer || Ghost == null || StepCount == null || StepDegrees == null || TakeInput == null)
            {
                return;
            }
            if (Plugin.FreeRotationEnabled == null || !Plugin.FreeRotationEnabled.Value)
            {
                if (_stepChanged)
                {
                    SetStep(__instance, VanillaStep);
                    _stepChanged = false;
                }
                _pitch = 0f;
                _roll = 0f;
                _pieceName = null;
                return;
            }
            float step = CurrentStep();
            SetStep(__instance, step);
            _stepChanged = true;

            GameObject piece = Ghost(__instance);
            Piece part = piece != null ? piece.GetComponent<Piece>() : null;
            if (part == null)
            {
                _pieceName = null;
                return;
            }
            // The name is only read when the ghost object changes, and the angles reset only when
            // the name changes too, so a rebuilt ghost of the same piece keeps its tilt.
            if (!ReferenceEquals(piece, _ghostSeen) || _pieceName == null)
            {
                _ghostSeen = piece;
                string name = piece.name;
                if (name != _pieceName)
                {
                    _pieceName = name;
                    // Angles from Adopt carry over to the first new piece only, and only within
                    // the second Adopt allows; after that the piece starts level.
                    if (_keepNext && Time.time < _keepUntil)
                    {
                        _keepNext = false;
                    }
                    else
                    {
                        _pitch = 0f;
                        _roll = 0f;
                    }
                }
            }

            // Pieces that cannot turn, ground pieces and cultivated-ground pieces are never
            // tilted, but any angles they hold stay for the next piece.
            if (!part.m_canRotate || part.m_groundPiece || part.m_cultivatedGroundOnly)
            {
                return;
            }
            _tilting = true;
            if ((!TakeInput(__instance) && !BuildCamera.TakesInput) || Hud.IsPieceSelectionVisible())
            {
                return;
            }
            bool changed = false;
            if (Pressed(Plugin.TiltForwardKey))
            {
                _pitch = Mathf.Repeat(_pitch + step, 360f);
                changed = true;
            }
            if (Pressed(Plugin.TiltBackKey))
            {
                _pitch = Mathf.Repeat(_pitch - step, 360f);
                changed = true;
            }
            if (Pressed(Plugin.RollLeftKey))
            {
                _roll = Mathf.Repeat(_roll + step, 360f);
                changed = true;
            }
            if (Pressed(Plugin.RollRightKey))
            {
                _roll = Mathf.Repeat(_roll - step, 360f);
                changed = true;
            }
            if (Pressed(Plugin.TurnLeftKey))
            {
                // Turning goes through the game's own step count, so the game's rotation and the
                // turn in the message both follow it.
                StepCount(__instance) = StepCount(__instance) - 1;
                _axis = 2;
                changed = true;
            }
            if (Pressed(Plugin.TurnRightKey))
            {
                StepCount(__instance) = StepCount(__instance) + 1;
                _axis = 2;
                changed = true;
            }
            if (Pressed(Plugin.ResetRotationKey))
            {
                _pitch = 0f;
                _roll = 0f;
                StepCount(__instance) = 0;
                changed = true;
            }
            if (Pressed(StepKey))
            {
                // The new step is applied at once so the turn count is rescaled before the angle
                // message below uses it.
                _stepPicked = NextStep(step);
                step = _stepPicked;
                SetStep(__instance, step);
                ((Character)__instance).Message(MessageHud.MessageType.TopLeft, Loc.T("qol_gizmo_step", Show(step)), 0, (Sprite)null, false);
            }
            if (Pressed(AlignKey) && Align(__instance, step))
            {
                changed = true;
            }
            if (changed)
            {
                _axisUntil = Time.time + 1.5f;
                ((Character)__instance).Message(MessageHud.MessageType.TopLeft, Loc.T("mech_rotation_angles", Show(step * StepCount(__instance)), Show(_pitch), Show(_roll)), 0, (Sprite)null, false);
            }
        }

        /// <summary>Once the ghost is placed, the gizmo is drawn on it; turned off, nothing is drawn.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void AfterGhost(Player __instance)
        {
            // Read and cleared together, so a frame that skips the prefix can never draw the gizmo
            // with a stale flag.
            bool tilted = _tilting;
            _tilting = false;
            if (__instance != Player.m_localPlayer || Ghost == null)
            {
                return;
            }
            RotationGizmo.Show(tilted && Gizmo != null && Gizmo.Value && !Gizmo.Aside && Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value ? Ghost(__instance) : null, ActiveAxis);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void BeforeScroll(Player __instance)
        {
            if (__instance == Player.m_localPlayer && StepCount != null)
            {
                // The turn count is saved before the game handles the scroll, so the postfix can
                // tell how many steps the scroll added.
                _turnsBefore = StepCount(__instance);
            }
        }

        /// <summary>A plain scroll was the game's and is left alone. A scroll with a modifier held is undone and
        /// becomes tilt or roll instead.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void AfterScroll(Player __instance)
        {
            if (__instance != Player.m_localPlayer || StepCount == null || Ghost == null || Plugin.FreeRotationEnabled == null || !Plugin.FreeRotationEnabled.Value)
            {
                return;
            }
            // A turn by keys is made in UpdatePlacementGhost, so any change seen here came from
            // the game's scroll.
            int turns = StepCount(__instance) - _turnsBefore;
            if (turns == 0)
            {
                // Holding a modifier with nothing scrolled still marks its axis on the gizmo.
                if (Held(TiltScrollKey))
                {
                    _axis = 1;
                    _axisUntil = Time.time + 0.25f;
                    return;
                }
                if (Held(RollScrollKey))
                {
                    _axis = 3;
                    _axisUntil = Time.time + 0.25f;
                }
                return;
            }
            bool tilt = Held(TiltScrollKey);
            // Tilt wins when both modifiers are held.
            bool roll = !tilt && Held(RollScrollKey);
            if (!tilt && !roll)
            {
                _axis = 2;
                _axisUntil = Time.time + 1.5f;
                return;
            }
            GameObject piece = Ghost(__instance);
            Piece part = piece != null ? piece.GetComponent<Piece>() : null;
            if (part == null || part.m_groundPiece || part.m_cultivatedGroundOnly)
            {
                return;
            }
            // The game's turn is put back, and the same scrolled steps go to pitch or roll
            // instead.
            StepCount(__instance) = _turnsBefore;
            float step = CurrentStep();
            if (tilt)
            {
                // For example, two scroll steps at 15 degrees from a pitch of 350 give Repeat(380,
                // 360) = 20.
                _pitch = Mathf.Repeat(_pitch + step * turns, 360f);
                _axis = 1;
            }
            else
            {
                _roll = Mathf.Repeat(_roll + step * turns, 360f);
                _axis = 3;
            }
            _axisUntil = Time.time + 1.5f;
            ((Character)__instance).Message(MessageHud.MessageType.TopLeft, Loc.T("mech_rotation_angles", Show(step * StepCount(__instance)), Show(_pitch), Show(_roll)), 0, (Sprite)null, false);
        }

        /// <summary>The step picked with the step key, else the configured one.</summary>
        private static float CurrentStep()
        {
            // A configured step is held to 1..90 degrees, so zero or a negative value can never
            // reach the division in SetStep.
            float configured = Plugin.RotationStep != null ? Mathf.Clamp(Plugin.RotationStep.Value, 1f, 90f) : VanillaStep;
            // A picked step of zero means none has been picked yet, and the configured step is
            // used.
            return _stepPicked > 0f ? _stepPicked : configured;
        }

        /// <summary>The next smaller step in the list, wrapping round to the largest.</summary>
        private static float NextStep(float now)
        {
            for (int index = 0; index < Steps.Length; index++)
            {
                // The 0.01 margin keeps a step that matches a list entry up to float error from
                // being picked again. A step below 1 wraps round to 90.
                if (Steps[index] < now - 0.01f)
                {
                    return Steps[index];
                }
            }
            return Steps[0];
        }

        /// <summary>Lines the tilt up with the placement marker's facing, taking the piece's turn off first.</summary>
        private static bool Align(Player player, float step)
        {
            GameObject drawn = Marker != null ? Marker(player) : null;
            if (drawn == null || !drawn.activeInHierarchy || StepCount == null)
            {
                return false;
            }
            Vector3 axis = drawn.transform.forward;
            float turn = step * StepCount(player);
            // The marker's facing is turned back by the piece's own turn, so only tilt and roll
            // are left to solve for.
            Vector3 rest = Quaternion.Inverse(Quaternion.Euler(0f, turn, 0f)) * axis;
            // The roll comes from the sideways part of the facing and the pitch from its up and
            // forward parts. The clamp keeps Asin inside its range when rounding pushes x just
            // past 1.
            _roll = Mathf.Repeat(-Mathf.Asin(Mathf.Clamp(rest.x, -1f, 1f)) * Mathf.Rad2Deg, 360f);
            _pitch = Mathf.Repeat(Mathf.Atan2(rest.z, rest.y) * Mathf.Rad2Deg, 360f);
            _axis = 1;
            return true;
        }

        /// <summary>Takes over a rotation's tilt and roll, kept for the next ghost if it comes within a second.</summary>
        internal static void Adopt(Quaternion rotation)
        {
            if (Plugin.FreeRotationEnabled == null || !Plugin.FreeRotationEnabled.Value)
            {
                return;
            }
            Vector3 angles = rotation.eulerAngles;
            _pitch = Mathf.Repeat(angles.x, 360f);
            _roll = Mathf.Repeat(angles.z, 360f);
            _keepNext = true;
            _keepUntil = Time.time + 1f;
        }

        /// <summary>True while a tilt or roll scroll modifier is held with free rotation on.</summary>
        internal static bool ScrollModifierHeld
        {
            get { return Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value && (Held(TiltScrollKey) || Held(RollScrollKey)); }
        }

        private static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Held(entry.Value);
        }

        /// <summary>Swaps the game's ghost rotation for one that adds the tilt and roll.</summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static IEnumerable<CodeInstruction> TiltTheGhost(IEnumerable<CodeInstruction> instructions)
        {
            int swapped = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (GameEuler != null && instruction.Calls(GameEuler))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = OurEuler;
                    swapped++;
                }
                yield return instruction;
            }
            // Exactly one Euler call is expected. With none, tilting does nothing; with more,
            // every swapped call is tilted.
            if (swapped != 1)
            {
                Plugin.Log.LogWarning("Free rotation found " + swapped + " ghost rotations to tilt, expected 1.");
            }
        }

        private static Quaternion Euler(float x, float y, float z)
        {
            // Only a ghost marked for tilting in this frame gets the extra angles, so every other
            // call swapped in by the transpiler acts as the plain Euler.
            return _tilting ? Quaternion.Euler(x + _pitch, y, z + _roll) : Quaternion.Euler(x, y, z);
        }

        /// <summary>Changes the player's step size, keeping the turn angle as near as the new step allows.</summary>
        private static void SetStep(Player player, float step)
        {
            float current = StepDegrees(player);
            if (Mathf.Approximately(current, step))
            {
                return;
            }
            // The turn angle is kept as near as the new step allows. For example, 3 turns of 22.5
            // degrees at a step of 45 give RoundToInt(1.5) = 2, which is 90 degrees.
            StepCount(player) = Mathf.RoundToInt(current * StepCount(player) / step);
            StepDegrees(player) = step;
        }

        private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }

        private static string Show(float angle)
        {
            // DeltaAngle shows angles from -180 to 180, so a pitch of 350 reads as -10.
            return Mathf.DeltaAngle(0f, angle).ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static readonly float[] Steps = { 90f, 45f, 22.5f, 15f, 10f, 5f, 1f };
        private static readonly AccessTools.FieldRef<Player, GameObject> Marker = SafeAccess.FieldRef<Player, GameObject>("m_placementMarkerInstance");
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, float> StepDegrees = SafeAccess.FieldRef<Player, float>("m_placeRotationDegrees");
        private static readonly AccessTools.FieldRef<Player, int> StepCount = SafeAccess.FieldRef<Player, int>("m_placeRotation");
        private static readonly Func<Player, bool> TakeInput = SafeAccess.Call<Func<Player, bool>>(typeof(Player), "TakeInput");
        private static readonly MethodInfo GameEuler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler), new Type[] { typeof(float), typeof(float), typeof(float) });
        private static readonly MethodInfo OurEuler = AccessTools.Method(typeof(PieceTilt), nameof(Euler));
    }
}
