/*
 * Finds patches hooked onto three console methods whose patch methods call members the running
 * game no longer has, takes those patches off, and reroutes the console tame command. Check hands
 * each target to Look. Look gathers the target's prefixes, postfixes and finalizers and asks
 * Missing to walk each patch method's IL, resolving every method and field token it names. A patch
 * whose scan reports a missing member is unpatched and counted in Removed. Scan results are cached
 * per patch method across targets, so a method hooked onto two targets is read once.
 */
using HarmonyLib;

namespace CysaRa.Content;

internal static class ConsoleGuard
{
    /// <summary>
    /// Opcode lookup keyed by the 16-bit value that OpCode.Value holds, filled on first use by
    /// Codes and kept for later scans.
    /// </summary>
    private static System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode> _codes;
    /// <summary>
    /// Every patch method scanned so far; LookedAt reports how many there are.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<System.Reflection.MethodInfo> Looked = new();

    /// <summary>
    /// The scan result for each patch method looked at, null when nothing was missing.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodInfo, string> Found = new();

    internal static int LookedAt => ConsoleGuard.Looked.Count;
    /// <summary>
    /// A target that AccessTools cannot find comes back null and Look skips it; the three calls
    /// share the Looked and Found caches.
    /// </summary>
    internal static void Check()
    {
        ConsoleGuard.Look(AccessTools.Method(typeof(Terminal), "TryRunCommand"));
        ConsoleGuard.Look(AccessTools.Method(typeof(Terminal), "IsCheatsEnabled"));
        ConsoleGuard.Look(AccessTools.Method(typeof(Skills), "CheatRaiseSkill"));
    }

    private static void Look(System.Reflection.MethodBase target)
    {
        if (target == null)
        {
            return;
        }

        // Null when Harmony has nothing registered on the target, so a target with no patches ends
        // here.
        HarmonyLib.Patches info = Harmony.GetPatchInfo(target);
        if (info == null)
        {
            return;
        }

        // Transpilers are left out; only these three kinds of patch method are scanned.
        var all = new System.Collections.Generic.List<Patch>();
        all.AddRange(info.Prefixes);
        all.AddRange(info.Postfixes);
        all.AddRange(info.Finalizers);
        foreach (Patch hit in all)
        {
            System.Reflection.MethodInfo method = hit?.PatchMethod;
            if (method == null)
            {
                continue;
            }

            // A failed Add means the method was already scanned, so its earlier result is reused.
            string what;
            if (ConsoleGuard.Looked.Add(method))
            {
                what = ConsoleGuard.Missing(method);
                ConsoleGuard.Found[method] = what;
            }
            else
            {
                ConsoleGuard.Found.TryGetValue(method, out what);
            }
            if (what == null)
            {
                continue;
            }

            // Full name of the patch method for the log, for example Some.Type.Prefix, or the bare
            // method name when it has no declaring type.
            string named = (method.DeclaringType != null ? method.DeclaringType.FullName + "." : "") + method.Name;
            // The declaring assembly's name, falling back to the Harmony id that registered the
            // patch.
            string whose = method.DeclaringType != null ? method.DeclaringType.Assembly.GetName().Name : hit.owner;
            try
            {
                // Removes only this one patch method from the target, so other patches on the same
                // method stay in place.
                new Harmony(hit.owner).Unpatch(target, method);
                ++ConsoleGuard.Removed;
                Plugin.Log.LogWarning("Console guard: " + whose + " (" + hit.owner + ") hooks " + target.DeclaringType?.Name + "." + target.Name + " with " + named + ", which calls something this Valheim no longer has: " + what + ". Every call into it threw, so the console stopped working, raiseskill included. CysaRa took that one hook off, so the console works as the game has it. An update of " + whose + " for this Valheim brings its own part back.");
            }
            catch (System.Exception problem)
            {
                Plugin.Log.LogWarning("Console guard: " + whose + " hooks " + target.DeclaringType?.Name + "." + target.Name + " with " + named + ", which calls something this Valheim no longer has (" + what + "), and the hook could not be taken off: " + problem.Message);
            }
        }
    }

    /// <summary>
    /// Count of patches taken off across all Check runs; nothing here resets it.
    /// </summary>
    internal static int Removed;

    /// <summary>
    /// Returns the message of the first method or field reference in the IL that fails with
    /// MissingMemberException or TypeLoadException. Returns null when every reference resolves, the
    /// body cannot be read or an opcode is unknown.
    /// </summary>
    internal static string Missing(System.Reflection.MethodInfo method)
    {
        byte[] il;
        try
        {
            // Methods without a body, such as abstract ones, give null here and count as having
            // nothing missing.
            il = method.GetMethodBody()?.GetILAsByteArray();
        }
        catch (System.Exception)
        {
            return null;
        }

        if (il == null)
        {
            return null;
        }

        // Generic arguments of the declaring type and of the method, passed to the resolver so
        // tokens that name generic parameters resolve in the right context.
        System.Type[] inType = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
        System.Type[] inMethod = method.IsGenericMethod ? method.GetGenericArguments() : null;
        System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode> codes = ConsoleGuard.Codes();
        int at = 0;
        while (at < il.Length)
        {
            // Opcodes are one byte, except those led by 0xFE, which take the next byte as a second
            // one: 0xFE then 0x01 gives 0xFE01. The cast keeps the same 16-bit pattern that
            // OpCode.Value has.
            short raw = il[at++];
            if (raw == 0xFE && at < il.Length)
            {
                raw = (short)(0xFE00 | il[at++]);
            }

            // An unknown byte means the walk has lost its place in the IL, so the scan stops and
            // reports nothing rather than read wrong tokens.
            if (!codes.TryGetValue(raw, out System.Reflection.Emit.OpCode op))
            {
                return null;
            }

            // Only method and field operands are resolved; a token cut off by the end of the array
            // is not read.
            if ((op.OperandType == System.Reflection.Emit.OperandType.InlineMethod || op.OperandType == System.Reflection.Emit.OperandType.InlineField) && at + 4 <= il.Length)
            {
                int token = System.BitConverter.ToInt32(il, at);
                try
                {
                    if (op.OperandType == System.Reflection.Emit.OperandType.InlineMethod)
                    {
                        method.Module.ResolveMethod(token, inType, inMethod);
                    }
                    else
                    {
                        method.Module.ResolveField(token, inType, inMethod);
                    }
                }
                catch (System.MissingMemberException missed)
                {
                    // MissingMethodException and MissingFieldException derive from
                    // MissingMemberException, so either one ends the scan with its message.
                    return missed.Message;
                }
                catch (System.TypeLoadException failed)
                {
                    return failed.Message;
                }
                catch (System.Exception)
                {
                }
            }

            // Skips the operand so that at lands on the next opcode.
            at += ConsoleGuard.Size(op.OperandType, il, at);
        }

        return null;
    }

    /// <summary>
    /// Operand length in bytes for each operand type. Every kind not listed, such as method, field,
    /// type, string and 32-bit values, takes 4.
    /// </summary>
    private static int Size(System.Reflection.Emit.OperandType kind, byte[] il, int at)
    {
        switch (kind)
        {
            case System.Reflection.Emit.OperandType.InlineNone:
                return 0;
            case System.Reflection.Emit.OperandType.ShortInlineBrTarget:
            case System.Reflection.Emit.OperandType.ShortInlineI:
            case System.Reflection.Emit.OperandType.ShortInlineVar:
                return 1;
            case System.Reflection.Emit.OperandType.InlineVar:
                return 2;
            case System.Reflection.Emit.OperandType.InlineI8:
            case System.Reflection.Emit.OperandType.InlineR:
                return 8;
            case System.Reflection.Emit.OperandType.InlineSwitch:
                // A switch carries a 4-byte count, then that many 4-byte targets, so a count of 3
                // takes 4 + 12 = 16 bytes. An unreadable or oversized count returns the array
                // length, which ends the walk.
                int count = at + 4 <= il.Length ? System.BitConverter.ToInt32(il, at) : -1;
                return count >= 0 && count <= il.Length ? 4 + (4 * count) : il.Length;
            default:
                return 4;
        }
    }

    /// <summary>
    /// Builds the map once by reading every public static OpCode field of OpCodes.
    /// </summary>
    private static System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode> Codes()
    {
        if (ConsoleGuard._codes != null)
        {
            return ConsoleGuard._codes;
        }

        var map = new System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode>();
        foreach (System.Reflection.FieldInfo field in typeof(System.Reflection.Emit.OpCodes).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            if (field.GetValue(null) is System.Reflection.Emit.OpCode op)
            {
                map[op.Value] = op;
            }
        }

        ConsoleGuard._codes = map;
        return map;
    }
}

/// <summary>
/// Harmony prefix on the game's tame-all-in-area command.
/// </summary>
[HarmonyPatch]
internal static class ConsoleTame
{
    /// <summary>
    /// Lets the info line below be logged only once per run.
    /// </summary>
    private static bool _told;

    /// <summary>
    /// Returning false skips the game's own TameAllInArea, and returning true lets it run. The
    /// game's method runs when TameAny.On is off, when there is no local player, and when
    /// AdminPanel.TameNearby throws.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TameAllInArea))]
    [HarmonyPrefix]
    private static bool TameLikeThePanel(UnityEngine.Vector3 point, float radius)
    {
        Player player = Player.m_localPlayer;
        if (!TameAny.On || player == null)
        {
            return true;
        }

        try
        {
            AdminPanel.TameNearby(point, radius);
            if (!_told)
            {
                _told = true;
                // The radius is shown with at most one decimal, so 12.34 prints as 12.3.
                Plugin.Log.LogInfo("The console tame command went through Tame any creature, the same as F9 tame, so creatures it makes tameable count too and each one is tamed through whoever owns it, within " + radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m of the spot it was asked for.");
            }

            return false;
        }
        catch (System.Exception failed)
        {
            Plugin.Log.LogWarning("The console tame command could not use Tame any creature and fell back to the game's own tame: " + failed.Message);
            return true;
        }
    }
}
