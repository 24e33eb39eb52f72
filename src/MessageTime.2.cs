using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class MessageTime
    {
        /// <summary>The game's own fade time for messages, and the longest the
        /// config may stretch it to.</summary>
        internal const float Game = 4f;
        internal const float Longest = 12f;

        internal static ConfigEntry<float> Seconds;

        internal static float Now()
        {
            // With no config bound yet, the game's own time is used.
            float v = Seconds != null ? Seconds.Value : Game;
            // Mathf.Clamp would pass NaN straight through, so it is caught here first.
            if (float.IsNaN(v)) return Game;
            // Never shorter than the game's own time: 2 becomes 4 and 20 becomes 12.
            return Mathf.Clamp(v, Game, Longest);
        }

        // The centre message's fade.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> CentreFade(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, "ShowMessage");
        }

        /// <summary>The corner messages' fade.</summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(MessageHud), "UpdateMessage")]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> CornerFade(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, "UpdateMessage");
        }

        /// <summary>
        /// Either lookup yields null when MessageHud has no such member, and then Swap changes
        /// nothing and logs a warning.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FadeTime =
            AccessTools.Field(AccessTools.Inner(typeof(MessageHud), "CrossFadeText"), "time");
        private static readonly System.Reflection.MethodInfo Fade =
            AccessTools.Method(typeof(MessageTime), nameof(Now));

        /// <summary>Every store of the game's four seconds into a CrossFadeText
        /// time field becomes a read of the config.</summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Swap(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions, string where)
        {
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int swapped = 0;
            if (FadeTime != null && Fade != null)
            {
                // Stops one short because each instruction is judged by the store that follows it.
                for (int i = 0; i < list.Count - 1; i++)
                {
                    CodeInstruction c = list[i];
                    // Matches only a literal 4 that is stored straight into the time field. A 4
                    // used anywhere else is left alone.
                    if (c.opcode != System.Reflection.Emit.OpCodes.Ldc_R4
                        || !(c.operand is float s) || !Mathf.Approximately(s, Game)
                        || !list[i + 1].StoresField(FadeTime)) continue;
                    // Rewritten in place, so the instruction index stays in
                    // step and every branch target still lands.
                    c.opcode = System.Reflection.Emit.OpCodes.Call;
                    // A static call that takes no arguments and returns a float leaves the stack
                    // exactly as the constant load did.
                    c.operand = Fade;
                    swapped++;
                }
            }
            if (swapped == 0)
                Plugin.Log.LogWarning("Message fade time found no fade to stretch in MessageHud."
                    + where + ", so messages there keep the game's own time.");
            return list;
        }
    }
}
