using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // The wear-off curve: Player.UpdateFood raises the food's remaining share
    // to a power. That call is swapped for Shape, which keeps it (Vanilla),
    // softens it (Gentle) or holds food at full until it runs out (Flat).
    [HarmonyPatch]
    internal static class FoodCurvePatches
    {
        // The curve setting; empty is the game's own reading.
        internal static Synced<string> Curve;

        internal static string Mode
        {
            get
            {
                // Blank or missing means Vanilla; other text is trimmed but otherwise unchecked,
                // and an unknown mode acts as Vanilla.
                string c = Curve?.Value;
                return string.IsNullOrEmpty(c) ? "Vanilla" : c.Trim();
            }
        }

        private static readonly MethodInfo Pow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow),
            new[] { typeof(float), typeof(float) });
        private static readonly MethodInfo Shaped = AccessTools.Method(typeof(FoodCurvePatches),
            nameof(FoodCurvePatches.Shape));

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood)), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UseTheCurve(IEnumerable<CodeInstruction> instructions)
        {
            int found = 0;
            var list = new List<CodeInstruction>(instructions);
            foreach (CodeInstruction ci in list)
            {
                if (Pow != null && ci.Calls(Pow))
                {
                    // Same arguments on the stack, so only the call changes.
                    ci.opcode = OpCodes.Call;
                    ci.operand = Shaped;
                    found++;
                }
            }

            // The swap is logged when not exactly one Pow call is found; at zero the food curve
            // stays the game's.
            if (found != 1)
            {
                Plugin.Log.LogWarning("Food decay curve found " + found +
                                      " food curves in the game instead of 1, so food wears off the game's own way" +
                                      " if the count is 0.");
            }

            return list;
        }

        internal static float Shape(float f, float power)
        {
            string mode = Mode;
            if (string.Equals(mode, "Flat", StringComparison.OrdinalIgnoreCase))
            {
                // Full strength while any food is left, then nothing.
                return f > 0f ? 1f : 0f;
            }

            if (string.Equals(mode, "Gentle", StringComparison.OrdinalIgnoreCase))
            {
                // A third of the power. Example: with a power of 0.3 and 0.5 left, Vanilla gives
                // about 0.81 and Gentle about 0.93.
                return Mathf.Pow(f, power / 3f);
            }

            return Mathf.Pow(f, power);
        }
    }
}
