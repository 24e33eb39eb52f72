using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Messages on the HUD fade after the game's own four seconds. This
    // stretches that to the configured time, up to twelve seconds.
    //
    // MessageHud.ShowMessage and MessageHud.UpdateMessage both write the
    // literal 4 into a CrossFadeText's time. That literal is replaced by a call
    // to Now in each of them.
    [HarmonyPatch]
    internal static class MessageTime
    {
        internal const float Game = 4f;
        internal const float Longest = 12f;

        internal static ConfigEntry<float> Seconds;

        internal static float Now()
        {
            float want = Seconds != null ? Seconds.Value : Game;
            if (float.IsNaN(want))
            {
                // NaN fails every comparison below it and would reach the fade.
                return Game;
            }
            // The configured time is clamped between 4 and 12. For example, 20 gives 12, and 2
            // gives the game's 4.
            return Mathf.Clamp(want, Game, Longest);
        }

        private static readonly FieldInfo FadeTime = AccessTools.Field(AccessTools.Inner(typeof(MessageHud), "CrossFadeText"), "time");
        private static readonly MethodInfo Fade = AccessTools.Method(typeof(MessageTime), nameof(Now));

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        private static IEnumerable<CodeInstruction> CentreFade(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, "ShowMessage");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(MessageHud), "UpdateMessage")]
        private static IEnumerable<CodeInstruction> CornerFade(IEnumerable<CodeInstruction> instructions)
        {
            return Swap(instructions, "UpdateMessage");
        }

        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions, string where)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int swapped = 0;
            if (FadeTime != null && Fade != null)
            {
                // The loop stops one short because it looks at the following instruction.
                for (int i = 0; i < code.Count - 1; i++)
                {
                    CodeInstruction next = code[i];
                    if (next.opcode != System.Reflection.Emit.OpCodes.Ldc_R4)
                    {
                        continue;
                    }
                    if (!(next.operand is float value) || !Mathf.Approximately(value, Game))
                    {
                        continue;
                    }
                    // Only a 4 stored straight into CrossFadeText.time is replaced. Other 4s are
                    // left alone.
                    if (!code[i + 1].StoresField(FadeTime))
                    {
                        continue;
                    }
                    // The change is made in place, so labels on the instruction survive. A static
                    // call with no arguments that returns a float leaves the stack as the constant
                    // did.
                    next.opcode = System.Reflection.Emit.OpCodes.Call;
                    next.operand = Fade;
                    swapped++;
                }
            }
            if (swapped == 0)
            {
                // Either FadeTime or Fade failed to bind, or the literal was not
                // found where it was expected.
                Plugin.Log.LogWarning("Message fade time found no fade to stretch in MessageHud." + where + ", so messages there keep the game's own time.");
            }
            return code;
        }
    }
}
