using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CysaRa.Patches
{
    /// <summary>
    /// What it costs to use a tool, and to run on an empty bar.
    ///
    /// Tools may cost no stamina while the local player is using them, and with
    /// the stamina cost multiplier at 0 an empty bar no longer stops the local
    /// player from moving or running.
    /// </summary>
    [HarmonyPatch]
    internal static class FreeStaminaPatches
    {
        /// <summary>
        /// True only between the UpdatePlacement prefix and its finalizer, so free tool use is
        /// limited to that stretch.
        /// </summary>
        private static bool _placing;

        /// <summary>
        /// True when the stamina cost multiplier is at 0 or below.
        /// </summary>
        private static bool NothingCostsStamina =>
            Plugin.StaminaCostMultiplier != null && Plugin.StaminaCostMultiplier.Value <= 0f;

        /// <summary>
        /// True when the setting that lets tools cost no stamina is on.
        /// </summary>
        private static bool ToolsAreFree =>
            Plugin.ToolsCostNoStamina != null && Plugin.ToolsCostNoStamina.Value;

        /// <summary>
        /// True while the held tool is being run, tools are free and it is the
        /// local player using it.
        /// </summary>
        internal static bool FreeToolUse(Character character)
        {
            return _placing && ToolsAreFree && character != null && character == Player.m_localPlayer;
        }

        /// <summary>
        /// A cost of 0 or less always goes while tools are free; anything else
        /// is the game's own HaveStamina.
        /// </summary>
        internal static bool ToolCanGo(Player player, float cost)
        {
            // Only a cost of 0 or less passes without a check. A positive cost still goes to
            // HaveStamina even while tools are free.
            if (cost <= 0f && ToolsAreFree) return true;
            return player.HaveStamina(cost);
        }

        /// <summary>
        /// UpdatePlacement is what runs the held tool, so the time inside it is
        /// marked here.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void EnterPlacement()
        {
            _placing = true;
        }

        /// <summary>
        /// A finalizer runs even when UpdatePlacement throws. Without it _placing could stay true,
        /// and later stamina use outside the tool would be free.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void LeavePlacement()
        {
            _placing = false;
        }

        /// <summary>
        /// Times the game's movement update, with every mod's patches inside it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        private static void StartClock(out long __state)
        {
            __state = Timing.Begin();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        private static void StopClock(long __state)
        {
            // A zero from Timing.Begin is never checked.
            if (__state != 0L)
                Timing.Check(__state, "the game's PlayerController.FixedUpdate, the movement keys, with every mod's " +
                                      "patches inside it");
        }

        /// <summary>
        /// The player's stamina, read as 1 for the local player on an empty bar
        /// while nothing costs stamina.
        /// </summary>
        private static float RunStamina(Player player)
        {
            float bar = player.GetStamina();
            // Reporting 1 makes the controller treat an empty bar as having stamina. A bar above 0
            // is passed through unchanged.
            if (bar <= 0f && NothingCostsStamina && player == Player.m_localPlayer) return 1f;
            return bar;
        }

        /// <summary>
        /// Looked up once for the transpiler below.
        /// </summary>
        private static readonly MethodInfo GetStamina =
            AccessTools.Method(typeof(Player), nameof(Player.GetStamina));

        private static readonly MethodInfo RunStaminaMethod =
            AccessTools.Method(typeof(FreeStaminaPatches), nameof(RunStamina));

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        private static class EmptyBarPatch
        {
            /// <summary>
            /// Prepare is read once, when patching. Raising the multiplier later still turns the
            /// effect off, because RunStamina checks it on every call.
            /// </summary>
            private static bool Prepare() { return NothingCostsStamina; }

            /// <summary>
            /// Every call to GetStamina in PlayerController.FixedUpdate is
            /// routed through RunStamina.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> RunOnAnEmptyBar(IEnumerable<CodeInstruction> instructions)
            {
                int rewritten = 0;
                List<CodeInstruction> result = new List<CodeInstruction>(instructions);
                foreach (CodeInstruction instruction in result)
                {
                    if (GetStamina != null && RunStaminaMethod != null && instruction.Calls(GetStamina))
                    {
                        // RunStamina is static and takes the Player that GetStamina was called on.
                        // That Player is already on the stack, so a plain call replaces the
                        // virtual one.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = RunStaminaMethod;
                        rewritten++;
                    }
                }
                // With no call rewritten, the controller is left exactly as the game has it.
                if (rewritten == 0)
                    Plugin.Log.LogWarning("Stamina cost multiplier found no run check in the game's controls, so with " +
                                          "the multiplier at 0 an empty bar still stops you running.");
                return result;
            }
        }
    }
}
