using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Patches;

/// Keeps the monster AI from throwing when the creature it works on is not a humanoid:
/// UpdateTarget reads the "cannot target others" flag, SelectBestAttack looks for a weapon and
/// UpdateConsumeItem reads the eating effects, all straight from the humanoid.
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class AnimalTargetFix
{
    // Reads the flag only when there is a humanoid to read it from.
    internal static bool Blocked(Humanoid humanoid)
    {
        // Without a humanoid the flag reads as false, so targeting goes on as it would for a
        // creature without the flag.
        return humanoid != null && humanoid.m_aiCannotTargetOthers;
    }

    // Replaces every place that flag is read, and counts them: when a game update renames
    // the flag this goes to nothing, and a message is better than changing behaviour silently.
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        int swapped = 0;
        foreach (CodeInstruction instruction in code)
        {
            // Swapping the field load for a static call keeps the stack the same: the humanoid
            // goes in and a bool comes out. Labels and exception blocks move across so that jumps
            // into this spot still land.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.Name == "m_aiCannotTargetOthers")
            {
                swapped++;
                yield return new CodeInstruction(OpCodes.Call, Safe)
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
                continue;
            }
            yield return instruction;
        }
        if (swapped == 0)
        {
            Plugin.Log.LogInfo("Animal target fix: the game no longer reads m_aiCannotTargetOthers there, nothing to change.");
        }
    }

    /// <summary>
    /// Resolved when the class loads, before the transpiler runs.
    /// </summary>
    private static readonly MethodInfo Safe = AccessTools.Method(typeof(AnimalTargetFix), nameof(Blocked));
}

[HarmonyPatch]
internal static class AnimalAttackFix
{
    // No eating effects to use when there is no humanoid — reused, never new.
    private static readonly EffectList Nothing = new EffectList();

    private static readonly MethodInfo Eat = AccessTools.Method(typeof(AnimalAttackFix), nameof(EatEffects));

    internal static EffectList EatEffects(Humanoid humanoid)
    {
        return humanoid != null ? humanoid.m_consumeItemEffects : Nothing;
    }

    // Without a humanoid there is no weapon to pick, so the answer is none instead of a throw.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack")]
    private static bool NoWeapon(Humanoid humanoid, ref ItemDrop.ItemData __result)
    {
        // Returning true lets the game's own method run. Returning false skips it and uses the
        // null result.
        if (humanoid != null)
        {
            return true;
        }
        __result = null;
        return false;
    }

    // Reads the eating effects through EatEffects, so a missing humanoid yields an empty list
    // instead of a throw.
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    private static IEnumerable<CodeInstruction> SafeEat(IEnumerable<CodeInstruction> code)
    {
        foreach (CodeInstruction instruction in code)
        {
            // Every read is replaced, the same way as the targeting fix, but with no count and no
            // message when nothing matches.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.Name == "m_consumeItemEffects")
            {
                yield return new CodeInstruction(OpCodes.Call, Eat)
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
                continue;
            }
            yield return instruction;
        }
    }
}
